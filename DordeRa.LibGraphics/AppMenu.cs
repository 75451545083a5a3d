/*
 * Adds a "Data Processing" submenu whose items convert DAQ files to CSV or histograms or plot
 * them, and reports conversion start and end through OnConversionStartEnd. The constructor pushes
 * settings, the main-thread handle and the user-input object into static members of DaqTools and
 * of the statically imported helpers, so it must run before any menu action uses them. Each menu
 * handler builds an action and hands it to GetDaqFile. It does so either directly (CSV) or through
 * ProcessDaqFileWithChannelSelection, which asks for a channel selection before the action runs.
 * The event fires with false and the file name before work starts, and with true and an error text
 * when a static ConversionFinished event fires.
 */
using Gtk;

namespace DordeRa.LibGraphics
{
    using System;
    using System.IO;
    using DramedorFrontEnd.GuiTools;
    using DramedorFrontEnd.Graphics;
    using DramedorFrontEnd.Tools;
    using static DramedorFrontEnd.Tools.AmplHistoPlot;
    using DordeRa.LibScripting;
    using static DordeRa.LibScripting.DaqProcess;
    using static DordeRa.LibScripting.LibDaqTools;

    internal class AppMenu
    {
        /// <summary>
        /// The first argument is false for "started", when the second is the DAQ file path. It is
        /// true for "finished", when the second is the error text from the conversion.
        /// </summary>
        public event Action<bool, string> OnConversionStartEnd;
        private readonly IGuiApplication m_guiApp;
        private readonly Settings m_appSettings;

        public AppMenu(IGuiApplication x_guiApp, Settings x_appSettings, MainThread x_mainThreadHandle, UserInput x_userInput)
        {
            // Only the application and settings are checked. x_mainThreadHandle and x_userInput
            // are stored as given.
            if (x_guiApp is null) throw new NullReferenceException("The GuiApplication 'x_guiApp' of LibGraphics.AppMenu is null");
            if (x_appSettings is null) throw new NullReferenceException("The AppSettings.Application 'x_appSettings' of LibGraphics.AppMenu is null");
            this.m_appSettings = x_appSettings;
            this.m_guiApp = x_guiApp;
            // Both handlers are attached to static events and this class never detaches them, so
            // they stay subscribed for the lifetime of those events.
            DaqTools.ConversionFinished += x_error => OnConversionStartEnd?.Invoke(true, x_error);
            DaqTools.MainThreadHandle = x_mainThreadHandle;
            DaqTools.Colors = m_appSettings.AppSettings.DataProcessing.PlotColors.Colors;
            FEBv2 = m_appSettings.AppSettings.Board.FEB_V2;
            CsvSeparator = m_appSettings.AppSettings.DataProcessing.CsvSeparator;
            ConversionFinished += x_error => OnConversionStartEnd?.Invoke(true, x_error);
            LibDaqTools.UserInput = x_userInput;
        }
        /// <summary>
        /// Each item's lambda captures a fixed AmplitudeId or EdgeType, so one handler method
        /// serves HG/LG or rising/falling/difference.
        /// </summary>
        public void CreateAppMenu(Menu x_appMenu)
        {
            Menu l_processMenu = GuiMenu.AddSubMenu(x_appMenu, "Data Processing");
            GuiMenu.AddMenuItem(l_processMenu, "DaqToCsv", () => OnDaqToCsv());

            GuiMenu.AddMenuSeparator(l_processMenu);
            GuiMenu.AddMenuItem(l_processMenu, "DaqToAmplHistoHG", () => OnDaqToAmplHisto(AmplitudeId.CompareHG));
            GuiMenu.AddMenuItem(l_processMenu, "DaqToAmplHistoLG", () => OnDaqToAmplHisto(AmplitudeId.CompareLG));

            GuiMenu.AddMenuSeparator(l_processMenu);
            GuiMenu.AddMenuItem(l_processMenu, "DaqToTimeHistoRising", () => OnDaqToTimeHisto(EdgeType.RisingEdge));
            GuiMenu.AddMenuItem(l_processMenu, "DaqToTimeHistoFalling", () => OnDaqToTimeHisto(EdgeType.FallingEdge));
            GuiMenu.AddMenuItem(l_processMenu, "DaqToTimeHistoDiff", () => OnDaqToTimeHisto(EdgeType.TimeDiff));

            GuiMenu.AddMenuSeparator(l_processMenu);
            GuiMenu.AddMenuItem(l_processMenu, "PlotAmplHistoHG", () => OnPlotAmplHisto(AmplitudeId.CompareHG));
            GuiMenu.AddMenuItem(l_processMenu, "PlotAmplHistoLG", () => OnPlotAmplHisto(AmplitudeId.CompareLG));

            GuiMenu.AddMenuSeparator(l_processMenu);
            GuiMenu.AddMenuItem(l_processMenu, "PlotTimeHistoRising", () => OnPlotTimeHisto(EdgeType.RisingEdge));
            GuiMenu.AddMenuItem(l_processMenu, "PlotTimeHistoFalling", () => OnPlotTimeHisto(EdgeType.FallingEdge));
            GuiMenu.AddMenuItem(l_processMenu, "PlotTimeHistoDiff", () => OnPlotTimeHisto(EdgeType.TimeDiff));

        }

        #region Data Conversion
        /// <summary>
        /// Uses the application's current DAQ filename as the picker's starting choice. The start
        /// event fires only after a file has actually been chosen.
        /// </summary>
        private void OnDaqToCsv()
        {
            Action<string> l_convAction = x_file =>
            {
                OnConversionStartEnd?.Invoke(false, x_file);
                // The word limit is read from settings at each run, so a changed NbMaxWordConv
                // applies to the next conversion without rebuilding the menu.
                ulong l_nbmax = m_appSettings.AppSettings.DataProcessing.NbMaxWordConv;
                DaqToCsv(x_file, true, true, l_nbmax, 0);
            };
            GetDaqFile(l_convAction, m_guiApp.DaqFilename);
        }
        /// <summary>
        /// Converts the chosen channels to an amplitude histogram for HG or LG, depending on the
        /// captured id, reading at most NbMaxWordConv words.
        /// </summary>
        private void OnDaqToAmplHisto(AmplitudeId x_amplitudeId)
        {
            ProcessDaqFileWithChannelSelection((x_file, x_chsel) =>
            {
                ulong l_nbmax = m_appSettings.AppSettings.DataProcessing.NbMaxWordConv;
                DaqToAmplitudeHistogram(x_file, x_chsel, x_amplitudeId, x_nbWordToRead: l_nbmax);
            }, m_guiApp.DaqFilename);
        }

        private void OnDaqToTimeHisto(EdgeType x_edgeType)
        {
            ProcessDaqFileWithChannelSelection((x_file, x_chsel) =>
            {
                ulong l_nbmax = m_appSettings.AppSettings.DataProcessing.NbMaxWordConv;
                DaqToTimeHistogram(x_file, x_chsel, x_edgeType, x_nbWordToRead: l_nbmax);
            }, m_guiApp.DaqFilename);
        }

        /// <summary>
        /// Same file and channel flow as the conversions, but the result is plotted through
        /// DaqTools instead of written out.
        /// </summary>
        private void OnPlotAmplHisto(AmplitudeId x_amplitudeId)
        {
            ProcessDaqFileWithChannelSelection((x_file,x_chsel) =>
            {
                ulong l_nbmax = m_appSettings.AppSettings.DataProcessing.NbMaxWordConv;
                DaqTools.DaqToPlotAmplitudeHistogram(x_file, x_chsel,x_amplitudeId,x_nbWordToRead: l_nbmax);
            }, m_guiApp.DaqFilename);
        }
        private void OnPlotTimeHisto(EdgeType x_edgeType)
        {
            ProcessDaqFileWithChannelSelection((x_file, x_chsel)
                =>
                DaqTools.DaqToPlotTimeHistogram(x_file, x_chsel, x_edgeType, x_nbWordToRead: m_appSettings.AppSettings.DataProcessing.NbMaxWordConv), m_guiApp.DaqFilename);
        }
        #endregion

        /// <summary>
        /// A name is dropped if it is null or not on disk. The picker is skipped only when
        /// x_openDirectly is true and the file exists. For example, an existing "run.daq" with
        /// x_openDirectly false still opens the picker, preselected to run.daq, in the last DAQ
        /// directory.
        /// </summary>
        private void GetDaqFile(Action<string> x_action, string x_filename = null, bool x_openDirectly = false)
        {
            var l_file = x_filename;
            if (x_filename == null || !File.Exists(x_filename))
                l_file = null;
            if (x_openDirectly == false || l_file == null)
            {
                string l_lastDir = m_guiApp.LibSettings.GetLastDirectory(DirectoryCategory.Daq);
                l_file = GuiHelpers.PickFileToRead("Choose DAQ File To Process", new[] { "DAQ file", "*.daq" }, l_file, null, l_lastDir);
                // The directory is remembered only when a file was chosen. A null result leaves
                // the stored directory and skips the action.
                if (l_file != null)
                    m_guiApp.LibSettings.SetLastDirectory(DirectoryCategory.Daq, Path.GetDirectoryName(l_file));
            }
            if (l_file != null)
                x_action(l_file);
        }

        /// <summary>
        /// Wraps x_action so that a ChannelSelectDialog, sized to NB_CHANNELS, runs on the main
        /// thread after the file is chosen. Only an OK response stores a selection. l_selection is
        /// read right after RunOnMainThread returns, so a selection counts only if the dialog has
        /// finished by then.
        /// </summary>
        public void ProcessDaqFileWithChannelSelection(Action<string, ChannelsSelection> x_action, string x_filename = null, bool x_openDirectly = false)
        {
            Action<string> l_convAction = x_file =>
            {
                ChannelsSelection l_selection = null;
                m_guiApp.Link.MainThread.RunOnMainThread(() =>
                {
                    // The dialog is destroyed in finally and also disposed by the using block, so
                    // it is torn down even when Run throws.
                    using (ChannelSelectDialog l_csd = new ChannelSelectDialog((uint)LibDaqTools.NB_CHANNELS, null))
                    {
                        try
                        {
                            if (l_csd.Run() == (int)ResponseType.Ok)
                                l_selection = l_csd.SelectedChannels;
                        }
                        catch (Exception l_ex)
                        {
                            // A failure is shown to the user and leaves l_selection null, so
                            // neither the start event nor the action runs.
                            m_guiApp.Link.UserInput.Show(l_ex.Message, MessageSeverity.Error);
                        }
                        finally { l_csd.Destroy(); }
                    }
                });
                if (l_selection != null)
                {
                    // Raised only after a file and a channel selection both exist, so a cancelled
                    // dialog produces no start event.
                    OnConversionStartEnd?.Invoke(false, x_file);
                    x_action(x_file, l_selection);
                }
            };
            GetDaqFile(l_convAction, x_filename, x_openDirectly);
        }
        /// <summary>
        /// Runs the same channel dialog without a file. It passes the literal "Monitoring" where
        /// the file path would go and never raises OnConversionStartEnd.
        /// </summary>
        public void ProcessWithChannelSelection(Action<string, ChannelsSelection> x_action)
        {
            // Refuses to start while DaqTools reports monitoring already on, which prevents a
            // second monitoring session.
            if (DaqTools.MonitoringOn == true)
            {
                m_guiApp.Link.UserInput.Show("Monitoring window is already connected!", MessageSeverity.Error);
                return;
            }
            ChannelsSelection l_selection = null;
            m_guiApp.Link.MainThread.RunOnMainThread(() =>
            {
                using (ChannelSelectDialog l_csd = new ChannelSelectDialog((uint)LibDaqTools.NB_CHANNELS, null))
                {
                    try
                    {
                        if (l_csd.Run() == (int)ResponseType.Ok)
                            l_selection = l_csd.SelectedChannels;
                    }
                    catch (Exception l_ex)
                    {
                        m_guiApp.Link.UserInput.Show(l_ex.Message, MessageSeverity.Error);
                    }
                    finally { l_csd.Destroy(); }
                }
            });
            if (l_selection != null)
            {
                x_action("Monitoring", l_selection);
            }
        }
    }
}
