/*
 * Connects the board tab and the application menu to the DAQ conversion and monitoring entry
 * points in DaqTools. Each tab action opens a file and channel chooser from AppMenu and then calls
 * one DaqTools method. BuildAppBoardTab reads m_settings and uses m_appMenu, and both are set only
 * in BuildAppMenu, so BuildAppMenu must run first. The FEBv2 flag in LibDaqTools is updated by the
 * tab checkbox and by the firmware version the board reports.
 */
namespace DordeRa.LibGraphics
{
    using System;
    using DramedorFrontEnd.Graphics;
    using DramedorFrontEnd.Tools;
    using static DramedorFrontEnd.Tools.AmplHistoPlot;
    using Gtk;
    using DordeRa.LibScripting;
    using Color = DramedorFrontEnd.Tools.AmplHistoPlot.Color;
    using Settings = DordeRa.LibScripting.Settings;
    using Action = System.Action;
    using UFE_DramedorFrontEnd.ThreadSync;
    using DramedorFrontEnd.Config;
    using DramedorFrontEnd.Board;

    public class LibGraphics
    {
        private AppBoardTab m_appBoardTab;
        private AppMenu m_appMenu;
        private UserInput m_userInput;

        private Settings m_settings;

        private BoardLink m_link;

        public Action OnDaqBeforeStart;
        public Action OnConversionCancel;

        public LibGraphics(UserInput x_userInput)
        {
            m_userInput = x_userInput;
        }
        /// <summary>
        /// Fails at the AppBoardTab construction if BuildAppMenu has not run, because m_settings
        /// would still be null.
        /// </summary>
        public void BuildAppBoardTab(IGuiApplication x_guiApp, VBox x_box)
        {
            m_link = x_guiApp.Link;

            // Both flags are true, so the conversion runs asynchronously and the chosen file name
            // is used without adding ".daq".
            Action l_appDaqToPlotLG = () =>
            {
                m_appMenu.ProcessDaqFileWithChannelSelection((x_file, x_ch) => DaqTools.DaqToPlotAmplitudeHistogram(x_file, x_ch, DaqProcess.AmplitudeId.CompareLG, true, true), x_guiApp.DaqFilename, true);
            };

            Action l_appDaqToPlotHG = () =>
            {
                m_appMenu.ProcessDaqFileWithChannelSelection((x_file, x_ch) => DaqTools.DaqToPlotAmplitudeHistogram(x_file, x_ch, DaqProcess.AmplitudeId.CompareHG, true, true), x_guiApp.DaqFilename, true);
            };

            Action l_appDaqToPlotTimeDiff= () =>
            {
                m_appMenu.ProcessDaqFileWithChannelSelection((x_file, x_ch) => DaqTools.DaqToPlotTimeHistogram(x_file, x_ch, DaqProcess.EdgeType.TimeDiff, true), x_guiApp.DaqFilename, true);
            };

            Action l_appDaqToPlotHKB = () =>
            {
                m_appMenu.ProcessDaqFileWithChannelSelection((x_file, x_ch) => DaqTools.DaqToPlotAmplitude(x_file, x_ch, DaqProcess.AmplitudeId.Housekeeping, true, true), x_guiApp.DaqFilename, true);
            };

            // Monitoring always uses CompareHG and writes through the board link's writer; the tab
            // only ever starts it non-modal.
            Action<bool> l_appMonitoring = (bool x_modal) =>
            {
                m_appMenu.ProcessWithChannelSelection((x_file, x_ch) => DaqTools.startMonitoring(x_file, x_ch, DaqProcess.AmplitudeId.CompareHG, m_link.Writer, x_modal));
            };

            Action<bool> l_onFebV2Changed = (bool x_febV2) =>
            {
                LibDaqTools.FEBv2 = x_febV2;
            };

            m_appBoardTab = new AppBoardTab(x_box, l_appDaqToPlotHG, l_appDaqToPlotLG, l_appDaqToPlotTimeDiff, l_appDaqToPlotHKB, () => l_appMonitoring(false), m_settings.LibSettings.BoardLibSettings.Readout.MonitoringQueue, x_onFebV2Changed: l_onFebV2Changed);
            m_appBoardTab.FEB_v2 = m_settings.AppSettings.Board.FEB_V2;
            // When a firmware version string parses, a nonzero major version in its fourth entry
            // switches FEBv2 on, and the tab checkbox is synced to match.
            m_link.OnFirmwareVersionGot += (x_version, x_warning) =>
            {
                VersionNumber[] l_board_version;
                if (BoardLink.GetVersion(x_version, out l_board_version))
                {
                    LibDaqTools.FEBv2 = l_board_version[3].MajorVersion != 0;
                    m_appBoardTab.FEB_v2 = LibDaqTools.FEBv2;
                }
            };
        }

        public void BuildAppMenu(IGuiApplication x_guiApp, Settings x_settings, MainThread x_mainThreadHandle, Gtk.Menu x_appMenu, Action<bool, string> x_onConversionStartEnd)
        {
            m_appMenu = new AppMenu(x_guiApp, x_settings, x_mainThreadHandle, m_userInput);
            m_appMenu.CreateAppMenu(x_appMenu);

            m_appMenu.OnConversionStartEnd += x_onConversionStartEnd;


            m_settings = x_settings;

            // Aborts both the library-level work and any DaqTools conversion in progress;
            // DaqTools.Abort does nothing when no conversion is running.
            OnConversionCancel = () =>
            {
                LibDaqTools.Abort();
                DaqTools.Abort();
            };
        }
    }
}
