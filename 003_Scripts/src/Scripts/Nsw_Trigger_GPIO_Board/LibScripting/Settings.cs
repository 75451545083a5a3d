using UnigeFrontEnd.Tools;

namespace DordeRa.LibScripting
{
    public class Settings
    {
        //----------------
        // Generic part
        //----------------
        Settings<BaseAppSettings.Application> m_appSettings;

        public ILibSettings LibSettings { get { return m_appSettings; } }
        public BaseAppSettings.Application AppSettings { get { return m_appSettings.AppSettings; } }

        //----------------
        // Library specific
        //----------------

        public Settings(string x_settingsFilename, string x_settingsDefaultFilename)
        {
            m_appSettings = new Settings<BaseAppSettings.Application>(x_settingsFilename, x_settingsDefaultFilename);
        }
    }
}
