/*
 * Runs conversions of DAQ data files into amplitude, time-difference or housekeeping plots, and
 * drives a live monitoring histogram. Each conversion goes through three steps: a public entry
 * method builds a DaqProcess and starts it, the conversion calls back into one of the two end
 * handlers, and that handler builds the plot and opens its window on the main thread. The entry
 * method and the handler share one static m_daqProcess, which the handler clears when it finishes.
 * ConversionFinished reports the final message to listeners, and MainThreadHandle must be set
 * before any handler or monitoring call runs.
 */
using System;
using DramedorFrontEnd.Tools;
using System.IO;
using static DramedorFrontEnd.Tools.AmplHistoPlot;
using DordeRa.LibScripting;
using UFE_DramedorFrontEnd.ThreadSync;

namespace DordeRa.LibGraphics
{
    internal static class DaqTools
    {
        /// <summary>
        /// The conversion currently in progress, which the end handlers read back for their data;
        /// it is null between conversions, so Abort does nothing then.
        /// </summary>
        private static DaqProcess m_daqProcess;

        /// <summary>
        /// Set inside the main-thread callback of startMonitoring and disposed and cleared by the
        /// monitoring window's close action.
        /// </summary>
        public static DaqMonitoring Monitor { get; private set; }
        public static MainThread MainThreadHandle;

        /// <summary>
        /// Raised with an empty string both when the user cancels at the word-limit prompt and when
        /// a conversion ends cleanly with no errors, so listeners cannot tell the two apart from
        /// the message alone.
        /// </summary>
        public static event Action<string> ConversionFinished;

        /// <summary>
        /// Stays true from the start of startMonitoring until the monitoring window closes, so only
        /// one monitoring window can be open at a time.
        /// </summary>
        private static bool m_monitoringOn;

        public static bool MonitoringOn
        {
            get { return m_monitoringOn; }
        }

        public static HistogramPlotWindow HistoPlotWindow { get; private set; }
        public static PlotWindow PlotWindow { get; private set; }

        /// <summary>
        /// Passed unchanged to every plot window these methods create.
        /// </summary>
        public static Color[] Colors { get; set; }

        public static void Abort() 
        {
            m_daqProcess?.Abort();
        }

        /// <summary>
        /// Builds the output name for an amplitude histogram and starts the conversion;
        /// handleEndMenuDaqToPlotHisto receives the result.
        /// </summary>
        public static void DaqToPlotAmplitudeHistogram(string x_file, ChannelsSelection x_channels, DaqProcess.AmplitudeId x_amplitudeId, bool x_asynchronous = true, bool x_dontCheckExtension = false, ulong x_nbWordToRead = 0)
        {
            LibDaqTools.CheckAndRun(() =>
            {
                // A bare name such as "run1" becomes "run1.daq", and a name that already has an
                // extension is kept as it is.
                if (!x_dontCheckExtension && string.IsNullOrEmpty(Path.GetExtension(x_file)))
                {
                    x_file += ".daq";
                }

                // A positive word limit needs the user's OK first; on Cancel, listeners are told
                // through ConversionFinished and nothing is started.
                if (x_nbWordToRead > 0 && LibDaqTools.UserInput.Show(string.Format("The default number of words to read in the DAQ file is limited to {0}, do you want to continue ?", x_nbWordToRead), "DAQ to Plot Amplitude Histogram conversion", UserInputChoices.OkCancel, UserInputResponse.Ok, MessageSeverity.Warning) != UserInputResponse.Ok)
                {
                    ConversionFinished?.Invoke("");
                    return;
                }

                m_daqProcess = new DaqProcess(LibDaqTools.NB_CHANNELS, false, LibDaqTools.CsvSeparator, DaqProcess.TIME_GTS_OVERFLOW_PERIOD, false);
                string l_dataFile;
                // For "run1.daq", CompareHG and channel 3 this gives
                // "run1.AmplHisto.CompareHG.CH3.csv"; with several channels it gives
                // "run1.AmplHisto.CompareHG.ALL.csv".
                if (!x_channels.MultiChannel)
                {
                    l_dataFile = string.Format("{0}.{1}.CH{2}.csv", Path.ChangeExtension(x_file, ".AmplHisto"), x_amplitudeId, x_channels.Channels[0]);
                }
                else
                {
                    l_dataFile = string.Format("{0}.{1}.ALL.csv", Path.ChangeExtension(x_file, ".AmplHisto"), x_amplitudeId);
                }
                m_daqProcess.DataOnly = true;
                m_daqProcess.startDaqToAmplitudeHisto(x_file, l_dataFile, handleEndMenuDaqToPlotHisto, x_amplitudeId, x_channels, x_nbWordToRead, x_asynchronous);
            });
        }

        /// <summary>
        /// Same sequence as the histogram variant, but it builds a plain amplitude plot that
        /// handleEndMenuDaqToPlot displays, and it uses the current LibDaqTools.FEBv2 flag.
        /// </summary>
        public static void DaqToPlotAmplitude(string x_file, ChannelsSelection x_channels, DaqProcess.AmplitudeId x_amplitudeId, bool x_asynchronous = true, bool x_dontCheckExtension = false, ulong x_nbWordToRead = 0)
        {
            LibDaqTools.CheckAndRun(() =>
            {
                if (!x_dontCheckExtension && string.IsNullOrEmpty(Path.GetExtension(x_file)))
                {
                    x_file += ".daq";
                }

                if (x_nbWordToRead > 0 && LibDaqTools.UserInput.Show(string.Format("The default number of words to read in the DAQ file is limited to {0}, do you want to continue ?", x_nbWordToRead), "DAQ to Plot Amplitude Histogram conversion", UserInputChoices.OkCancel, UserInputResponse.Ok, MessageSeverity.Warning) != UserInputResponse.Ok)
                {
                    ConversionFinished?.Invoke("");
                    return;
                }

                // Housekeeping data uses the housekeeping channel count instead of
                // LibDaqTools.NB_CHANNELS.
                m_daqProcess = new DaqProcess(x_amplitudeId == DaqProcess.AmplitudeId.Housekeeping ? (ushort)HouseKeeping.HouseKeepingChannel.NB_CHANNELS : LibDaqTools.NB_CHANNELS, LibDaqTools.FEBv2, LibDaqTools.CsvSeparator, DaqProcess.TIME_GTS_OVERFLOW_PERIOD, true);
                string l_dataFile;
                if (!x_channels.MultiChannel)
                {
                    l_dataFile = string.Format("{0}.{1}.CH{2}.csv", Path.ChangeExtension(x_file, ".AmplHisto"), x_amplitudeId, x_channels.Channels[0]);
                }
                else
                {
                    l_dataFile = string.Format("{0}.{1}.ALL.csv", Path.ChangeExtension(x_file, ".AmplHisto"), x_amplitudeId);
                }
                m_daqProcess.DataOnly = true;
                m_daqProcess.startDaqToAmplitude(x_file, l_dataFile, handleEndMenuDaqToPlot, x_amplitudeId, x_channels, x_nbWordToRead, x_asynchronous);
            });
        }

        /// <summary>
        /// Time histograms take LibDaqTools.TimeOverflowPeriod where the amplitude variants pass
        /// DaqProcess.TIME_GTS_OVERFLOW_PERIOD.
        /// </summary>
        public static void DaqToPlotTimeHistogram(string x_file, ChannelsSelection x_channels, DaqProcess.EdgeType x_edgeType, bool x_dontCheckExtension = false, ulong x_nbWordToRead = 0)
        {
            // A time difference needs one channel, so a multi-channel selection is cut down to its
            // first channel before the conversion is built. This changes the caller's
            // ChannelsSelection object.
            if (x_edgeType == DaqProcess.EdgeType.TimeDiff && x_channels.MultiChannel)
            {
                LibDaqTools.UserInput.Show(string.Format("Impossible to perform TIME DIFF histogram with all channels at a time, channel '{0}' will be selected", x_channels.Channels[0]), "DAQ to Plot Time Histogram error", MessageSeverity.Error);
                x_channels.MultiChannel = false;
            }

            LibDaqTools.CheckAndRun(() =>
            {

                if (!x_dontCheckExtension && string.IsNullOrEmpty(Path.GetExtension(x_file)))
                {
                    x_file += ".daq";
                }

                if (x_nbWordToRead>0 && LibDaqTools.UserInput.Show(string.Format("The default number of words to read in the DAQ file is limited to {0}, do you want to continue", x_nbWordToRead), "DAQ to Plot Time Histogram conversion", UserInputChoices.OkCancel, UserInputResponse.Ok, MessageSeverity.Warning) != UserInputResponse.Ok)
                {
                    ConversionFinished?.Invoke("");
                    return;
                }

                m_daqProcess = new DaqProcess(LibDaqTools.NB_CHANNELS, false, LibDaqTools.CsvSeparator, LibDaqTools.TimeOverflowPeriod, false);
                string l_dataFile;
                if (!x_channels.MultiChannel)
                {
                    l_dataFile = string.Format("{0}.{1}.CH{2}.csv", Path.ChangeExtension(x_file, ".TimeHisto"), x_edgeType, x_channels.Channels[0]);
                }
                else
                {
                    l_dataFile = string.Format("{0}.{1}.ALL.csv", Path.ChangeExtension(x_file, ".TimeHisto"), x_edgeType);
                }
                m_daqProcess.DataOnly = true;
                // This method has no asynchronous parameter and passes true in the position where
                // the other entry methods pass x_asynchronous.
                m_daqProcess.startDaqToTimeHisto(x_file, l_dataFile, handleEndMenuDaqToPlotHisto, x_edgeType, x_channels, x_nbWordToRead, true);
            });
        }

        /// <summary>
        /// An empty message means the conversion succeeded, so the histogram plot is built from the
        /// shared process. A non-empty message is shown with a wording and severity that match
        /// x_severity, and any other severity shows nothing. In every case the shared process is
        /// cleared and listeners are notified.
        /// </summary>
        private static void handleEndMenuDaqToPlotHisto(string x_message, DaqProcess.Severity x_severity, string x_title)
        {
            if (x_message == "")
            {
                var l_plot = new AmplHistoPlot(m_daqProcess.SelectedChannels, m_daqProcess.HistogramData, false);
                l_plot.autoscaleX();
                l_plot.autoscaleY();
                l_plot.FileName = m_daqProcess.FilenameIn;
                // An amplitude id of None marks a time histogram, so the edge type names the plot
                // instead.
                l_plot.PlotType = m_daqProcess.AmplitudeIdSelected != DaqProcess.AmplitudeId.None ? m_daqProcess.AmplitudeIdSelected.ToString() : m_daqProcess.EdgeTypeSelected.ToString();
                // A null return means the error files were written; the out flag tells whether any
                // errors were recorded in them.
                var l_error = m_daqProcess.writeErrors(out var l_errors);
                if (l_error == null)
                {
                    l_plot.Errors = l_errors;
                    if (l_errors)
                    {
                        x_message = "Data conversion completed but errors have been detected and reported into error files";
                    }
                    // The window is created through MainThreadHandle because this handler may run
                    // off the main thread when the conversion is asynchronous.
                    MainThreadHandle.RunOnMainThread(() => HistoPlotWindow = new HistogramPlotWindow(l_plot, LibDaqTools.UserInput, message: x_message, colors: Colors), false);
                }
                else
                {
                    x_message = l_error;
                    LibDaqTools.UserInput.Show("Error:" + l_error, x_title, MessageSeverity.Error);
                }
            }
            else if (x_severity == DaqProcess.Severity.CriticalError)
            {
                LibDaqTools.UserInput.Show("Processing encountered critical error(s): " + x_message, x_title, MessageSeverity.Error);
            }
            else if (x_severity == DaqProcess.Severity.Error)
            {
                LibDaqTools.UserInput.Show("Processing encountered non blocking error(s): " + x_message, x_title, MessageSeverity.Warning);
            }
            else if (x_severity == DaqProcess.Severity.Warning)
            {
                LibDaqTools.UserInput.Show("Processing encountered warnings(s): " + x_message, x_title, MessageSeverity.Warning);
            }
            else if (x_severity == DaqProcess.Severity.Info)
            {
                LibDaqTools.UserInput.Show("Processing info(s): " + x_message, x_title);
            }

            // Cleared before listeners are notified, so a listener that starts a new conversion
            // does not have its process wiped by this handler.
            m_daqProcess = null;
            ConversionFinished?.Invoke(x_message);
        }

        /// <summary>
        /// Mirrors handleEndMenuDaqToPlotHisto but builds an AmplPlot from PlotData and does not
        /// add the recorded-errors note to the message.
        /// </summary>
        private static void handleEndMenuDaqToPlot(string x_message, DaqProcess.Severity x_severity, string x_title)
        {
            if (x_message == "")
            {
                var l_plot = new AmplPlot(m_daqProcess.SelectedChannels, m_daqProcess.PlotData, false);
                l_plot.autoscaleX();
                l_plot.autoscaleY();
                l_plot.FileName = m_daqProcess.FilenameIn;
                if (m_daqProcess.AmplitudeIdSelected != DaqProcess.AmplitudeId.None)
                {
                    l_plot.PlotType = m_daqProcess.AmplitudeIdSelected.ToString();
                }
                else
                {
                    l_plot.PlotType = m_daqProcess.EdgeTypeSelected.ToString();
                }
                // Only the write result matters here, and the recorded-errors flag is discarded.
                var l_error = m_daqProcess.writeErrors(out var _);
                if (l_error == null)
                {
                    MainThreadHandle.RunOnMainThread(() => PlotWindow = new PlotWindow(l_plot, LibDaqTools.UserInput, message: x_message, colors: Colors), false);
                }
                else
                {
                    x_message = l_error;
                    LibDaqTools.UserInput.Show("Error:" + l_error, x_title, MessageSeverity.Error);
                }
            }
            else if (x_severity == DaqProcess.Severity.CriticalError)
            {
                LibDaqTools.UserInput.Show("Processing encountered critical error(s): " + x_message, x_title, MessageSeverity.Error);
            }
            else if (x_severity == DaqProcess.Severity.Error)
            {
                LibDaqTools.UserInput.Show("Processing encountered non blocking error(s): " + x_message, x_title, MessageSeverity.Warning);
            }
            else if (x_severity == DaqProcess.Severity.Warning)
            {
                LibDaqTools.UserInput.Show("Processing encountered warnings(s): " + x_message, x_title, MessageSeverity.Warning);
            }
            else if (x_severity == DaqProcess.Severity.Info)
            {
                LibDaqTools.UserInput.Show("Processing info(s): " + x_message, x_title);
            }

            m_daqProcess = null;
            ConversionFinished?.Invoke(x_message);
        }
        
        /// <summary>
        /// Creates a histogram window that DaqMonitoring keeps updating, instead of converting a
        /// file. A second call while a window is open only shows an error.
        /// </summary>
        public static void startMonitoring(string x_file, ChannelsSelection x_channels, DaqProcess.AmplitudeId x_id, IUFE_ThreadSyncWriter x_writer, bool x_modal = false)
        {
            if (m_monitoringOn)
            {
                LibDaqTools.UserInput.Show("Monitoring window is already connected", "Monitoring", MessageSeverity.Error);
                return;
            }
            // Set before the window exists, so a repeated call made before the main-thread
            // callback runs is still refused.
            m_monitoringOn = true;

            // Sized for every channel, even when x_channels selects fewer.
            var l_histoData = new HistogramData(LibDaqTools.NB_CHANNELS, DaqProcess.HISTO_BIN_NB, (int)DaqProcess.BinErrorType.NB);
            AmplHistoPlot l_plot = new AmplHistoPlot(x_channels, l_histoData, true);
            l_histoData = null;
            l_plot.setDefaultXscale();
            // A log Y axis from 1 to 10000 with a default X scale, because the counts grow while
            // monitoring runs and cannot be autoscaled up front.
            l_plot.Ylog = true;
            l_plot.Ymin = 1; 
            l_plot.Ymax = 10000;
            l_plot.FileName = x_file;
            l_plot.PlotType = x_id.ToString();

            // Runs when the window closes; it releases the monitor and allows a new monitoring
            // session.
            Action l_onClose = () => 
            {
                m_monitoringOn = false; 
                Monitor?.Dispose(); 
                Monitor = null;
                l_plot = null;
            };

            MainThreadHandle.RunOnMainThread(() => 
            {
                var l_plotWindow = new HistogramPlotWindow(l_plot, LibDaqTools.UserInput, message: "", colors: Colors, onClose: l_onClose, modal: x_modal);
                // The monitor fills the plot's own histogram and redraws through the window
                // callback, with 250 passed as its last argument.
                Monitor = new DaqMonitoring(l_plot.Histogram, x_id, () => l_plotWindow.OnPlot(false), 250);
                Monitor.Writer = x_writer;
            }, false);
        }
    }
}
