/*
 * Wraps a generic Settings instance typed with the application settings class, built from a
 * settings file and a default file, and exposes it both as ILibSettings and through its typed
 * AppSettings.
 */
using DramedorFrontEnd.Tools;

namespace DordeRa.LibScripting
{
    public class Settings
    {
        //----------------
        // Generic part
        //----------------
        Settings<MyAppSettings.Application> m_appSettings;

        public ILibSettings LibSettings { get { return m_appSettings; } }
        public MyAppSettings.Application AppSettings { get { return m_appSettings.AppSettings; } }

        //----------------
        // Library specific
        //----------------

        public Settings(string x_settingsFilename, string x_settingsDefaultFilename)
        {
            m_appSettings = new Settings<MyAppSettings.Application>(x_settingsFilename, x_settingsDefaultFilename);
        }
    }
}
