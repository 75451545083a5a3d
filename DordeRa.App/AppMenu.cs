/*
 * Builds the "App" submenu: the graphics library fills it with its own items, then a Version item
 * is appended that shows firmware versions read over the application's link. CreateAppMenu must
 * run before SetGuiEnable, since the submenu that SetGuiEnable toggles is only assigned in
 * CreateAppMenu.
 */
using System;
using Gtk;
using DramedorFrontEnd.GuiTools;
using DramedorFrontEnd.Board;
using DramedorFrontEnd.Graphics;
using DramedorFrontEnd.Tools;
using DordeRa.LibGraphics;
using DordeRa.LibScripting;
using Settings = DordeRa.LibScripting.Settings;

namespace DordeRa.App
{
    internal class AppMenu
    {
        readonly IGuiApplication m_guiApp;
        readonly Settings m_settings;
        Menu m_appMenu;
        DordeRa.LibGraphics.LibGraphics m_libGraphics;

        /// <summary>
        /// Only the application and settings are checked for null; the graphics library is stored
        /// as given and is first used when the menu is built.
        /// </summary>
        public AppMenu(IGuiApplication x_guiApp, Settings x_settings, DordeRa.LibGraphics.LibGraphics x_libGraphics)
        {
            if (x_guiApp == null)
                throw new ArgumentNullException("x_guiApp");
            if (x_settings == null)
                throw new ArgumentNullException("x_settings");
            m_settings = x_settings;
            m_guiApp = x_guiApp;
            m_libGraphics = x_libGraphics;
        }

        /// <summary>
        /// Init, Connected and Started make the submenu clickable; any other state greys it out.
        /// </summary>
        public void SetGuiEnable(GuiEnable x_en)
        {
            switch (x_en)
            {
                case GuiEnable.Init:
                case GuiEnable.Connected:
                case GuiEnable.Started:
                    m_appMenu.Sensitive = true;
                    break;
                default:
                    m_appMenu.Sensitive = false;
                    break;
            }
        }

        public MenuItem CreateAppMenu(MainThread x_mainThread, Action<bool, string> x_onConversionStartEnd)
        {
            MenuItem l_appMenu;
            m_appMenu = GuiMenu.AddSubMenu("App", out l_appMenu);
            m_libGraphics.BuildAppMenu(m_guiApp, m_settings, x_mainThread, m_appMenu, x_onConversionStartEnd);

            GuiMenu.AddMenuItem(m_appMenu, "Version", () => this.OnVersion());

            return l_appMenu;
        }

        /// <summary>
        /// If the firmware string is null, nothing is shown; otherwise a non-empty second version
        /// is appended to it with no separator, and both appear in one message.
        /// </summary>
        void OnVersion()
        {
            String owlVersion;
            String ufeVersion = m_guiApp.Link.GetFirmwareVersion(out owlVersion);
            if (ufeVersion != null)
            {
                if (!String.IsNullOrEmpty(owlVersion))
                {
                    ufeVersion += owlVersion;
                }
                m_guiApp.Link.UserInput.Show(ufeVersion, "Application versions", MessageSeverity.normal);
            }
        }
    }
}
