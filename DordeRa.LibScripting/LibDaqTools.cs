/*
 * Runs one DAQ file job at a time (CSV conversion, GTS/gate check, or amplitude/time histogram)
 * through a shared DaqProcess and reports the result to the user. Each public job method wraps its
 * work in CheckAndRun, which refuses to start while m_daqProcess is non-null and catches any
 * exception. Inside, the job may add a ".daq" extension and ask the user to confirm word limits or
 * large files, then builds the DaqProcess and starts it with handleEndMenuDaqTo as the completion
 * callback. That callback shows the outcome, clears m_daqProcess and raises ConversionFinished.
 */
using System;
using System.IO;
using DramedorFrontEnd.Tools;

namespace DordeRa.LibScripting
{
    public static class LibDaqTools
    {
        /// <summary>
        /// Channel count handed to every DaqProcess these methods create.
        /// </summary>
        public static ushort NB_CHANNELS = 256;

        /// <summary>
        /// Doubles as the single-run lock: non-null means a job is in progress. It is set to null
        /// on completion, on any caught exception, and in the IndexOutOfRangeException handler of
        /// GtsAndGateCheck.
        /// </summary>
        private static DaqProcess m_daqProcess;

        /// <summary>
        /// Used with no null check for every prompt and result message, so it must be assigned
        /// before any job method runs.
        /// </summary>
        public static UserInput UserInput;

        /// <summary>
        /// Raised with an empty string when the user declines a prompt or a job finishes cleanly,
        /// and with a message text otherwise. A refusal from CheckAndRun does not raise it.
        /// </summary>
        public static event Action<string> ConversionFinished;

        /// <summary>
        /// Does nothing when no job is running.
        /// </summary>
        public static void Abort()
        {
           m_daqProcess?.Abort();
        }

        /// <summary>
        /// Reads 0 while no job is running.
        /// </summary>
        public static double ProgressValue => m_daqProcess?.ProgressValue ?? 0;
        public static string CsvSeparator { get; set; }
        public static bool FEBv2 { get; set; }

        /// <summary>
        /// Only DaqToTimeHistogram passes this value to DaqProcess; the other jobs pass
        /// DaqProcess.TIME_GTS_OVERFLOW_PERIOD directly.
        /// </summary>
        static ushort m_timeOverflowPeriod = DaqProcess.TIME_GTS_OVERFLOW_PERIOD;
        public static ushort TimeOverflowPeriod
        {
            get =>m_timeOverflowPeriod;
            set => m_timeOverflowPeriod = value;
        }

        public static void DaqToCsv(string x_filename, bool x_asynchronous = false,
                                        bool x_dontCheckExtension = false, 
                                        ulong x_nbWordToRead = 0, 
                                        ulong x_startingWordToRead = 0)
        {

            CheckAndRun(() =>
            {
                // A name with no extension gets one; for example "run1" becomes "run1.daq" and
                // "run1.bin" is left unchanged. Pass x_dontCheckExtension to keep an extensionless
                // name as given.
                if (!x_dontCheckExtension && string.IsNullOrEmpty(Path.GetExtension(x_filename)))
                    x_filename += ".daq";

                const long sizeOf10MiB = 10 * 1024 * 1024;

                // A word limit of 0 means no limit and skips this prompt. Declining returns before
                // m_daqProcess is set, so the single-run lock stays free.
                if (x_nbWordToRead > 0 &&
                    UserInput.Show(
                        $"The default number of words to read in the DAQ file is limited to {x_nbWordToRead}, do you want to continue ?",
                        "DAQ to CSV conversion", UserInputChoices.YesNo, UserInputResponse.Yes) !=
                    UserInputResponse.Yes)
                {
                    ConversionFinished?.Invoke("");
                    return;
                }

                // The file length in bytes is compared with the word limit. Example: a 20 MiB file
                // with a limit of 1000 words is not prompted, but the same file with a limit of 0
                // is. A missing file makes FileInfo.Length throw, and CheckAndRun reports that
                // error.
                if (new FileInfo(x_filename).Length > sizeOf10MiB)
                    if (x_nbWordToRead > sizeOf10MiB || x_nbWordToRead == 0)
                        if (UserInput.Show("The DAQ file size is greater than 10MB, do you want to continue?",
                                "DAQ to CSV conversion",
                                UserInputChoices.YesNo, UserInputResponse.Yes) !=
                            UserInputResponse.Yes)
                        {
                            ConversionFinished?.Invoke("");
                            return;
                        }

                m_daqProcess = new DaqProcess(NB_CHANNELS, false, CsvSeparator, DaqProcess.TIME_GTS_OVERFLOW_PERIOD, false);

                // The output sits beside the input: "data/run1.daq" is written to "data/run1.csv".
                // In asynchronous mode handleEndMenuDaqTo may run after this method returns.
                m_daqProcess.startDaqToCsv(x_filename, Path.ChangeExtension(x_filename, ".csv"),
                    handleEndMenuDaqTo,
                    x_nbWordToRead, x_startingWordToRead, x_asynchronous);
            });
        }

        /// <summary>
        /// Follows the same prompt and lock sequence as DaqToCsv. x_gtsTimeWaiver is passed through
        /// to DaqProcess as given and may be null.
        /// </summary>
        public static void GtsAndGateCheck(string x_filename, bool x_gtsCheck = true, bool x_gateCheck = true, 
                                                bool x_continuousGts = false, bool x_checkGtsTime = false,  bool x_asynchronous = false,
                                                bool x_dontCheckExtension = false, ulong x_nbWordToRead = 0,
                                                int[,] x_gtsTimeWaiver=null)
        {

            CheckAndRun(() =>
            {
                if (!x_dontCheckExtension && string.IsNullOrEmpty(Path.GetExtension(x_filename)))
                    x_filename += ".daq";

                const long sizeOf10MiB = 10 * 1024 * 1024;

                if (x_nbWordToRead > 0 &&
                    UserInput.Show(
                        $"The default number of words to read in the DAQ file is limited to {x_nbWordToRead}, do you want to continue ?",
                        "GTS/Gate check", UserInputChoices.YesNo, UserInputResponse.Yes) !=
                    UserInputResponse.Yes)
                {
                    ConversionFinished?.Invoke("");
                    return;
                }

                if (new FileInfo(x_filename).Length > sizeOf10MiB)
                    if (x_nbWordToRead > sizeOf10MiB || x_nbWordToRead == 0)
                        if (UserInput.Show("The DAQ file size is greater than 10MB, do you want to continue?", "GTS/Gate check",
                                UserInputChoices.YesNo, UserInputResponse.Yes) !=
                            UserInputResponse.Yes)
                        {
                            ConversionFinished?.Invoke("");
                            return;
                        }
                m_daqProcess = new DaqProcess(NB_CHANNELS, false, CsvSeparator, DaqProcess.TIME_GTS_OVERFLOW_PERIOD, false);

                try
                {
                    // The input file name is passed for both the input and the output argument.
                    m_daqProcess.startGtsAndGateCheck(x_filename, x_filename,
                        handleEndMenuDaqTo,
                        x_nbWordToRead, x_asynchronous, x_gtsCheck, x_gateCheck, x_continuousGts, x_checkGtsTime,x_gtsTimeWaiver);
                }
                catch (IndexOutOfRangeException e)
                {
                    // An IndexOutOfRangeException is handled here, not in CheckAndRun. It clears
                    // the lock and ends the job with an empty message, while CheckAndRun would
                    // pass the exception text.
                    m_daqProcess = null;
                    UserInput.Show("Error while invoking GtsAndGateCheck : " + e.Message, "GTS/Gate check", MessageSeverity.Error);
                    ConversionFinished?.Invoke("");
                    return;
                }
            });
        }

        /// <summary>
        /// Unlike DaqToCsv and GtsAndGateCheck, this method has no 10 MiB file-size prompt.
        /// </summary>
        public static void DaqToAmplitudeHistogram(string x_file, AmplHistoPlot.ChannelsSelection x_channels,
            DaqProcess.AmplitudeId x_amplitudeId, bool x_asynchronous = false,
            bool x_dontCheckExtension = false, ulong x_nbWordToRead = 0)
        {
            CheckAndRun(() =>
            {

                if (!x_dontCheckExtension && string.IsNullOrEmpty(Path.GetExtension(x_file)))
                    x_file += ".daq";

                if (x_nbWordToRead > 0 &&
                    UserInput.Show(
                        $"The default number of words to read in the DAQ file is limited to {x_nbWordToRead}, do you want to continue ?",
                        "DAQ to Amplitude Histogram conversion",
                        UserInputChoices.YesNo, UserInputResponse.Yes) !=
                    UserInputResponse.Yes)
                {
                    ConversionFinished?.Invoke("");
                    return;
                }

                m_daqProcess = new DaqProcess(NB_CHANNELS, false, CsvSeparator, DaqProcess.TIME_GTS_OVERFLOW_PERIOD, false);

                string filename;
                // The name encodes the amplitude id and the channel. For example "run1.daq" with
                // id A on channel 3 becomes "run1.AmplHisto.A.CH3.csv", and a multi-channel
                // selection ends in ".ALL.csv".
                if (!x_channels.MultiChannel)
                    filename = $"{Path.ChangeExtension(x_file, ".AmplHisto")}.{x_amplitudeId}.CH{x_channels.Channels[0]}.csv";
                else
                    filename = $"{Path.ChangeExtension(x_file, ".AmplHisto")}.{x_amplitudeId}.ALL.csv";

                m_daqProcess.startDaqToAmplitudeHisto(x_file, filename, handleEndMenuDaqTo, x_amplitudeId, x_channels,
                    x_nbWordToRead, x_asynchronous);
            });
        }

        public static void DaqToTimeHistogram(string x_file, AmplHistoPlot.ChannelsSelection x_channels,
            DaqProcess.EdgeType x_edgeType, bool x_asynchronous = false,
            bool x_dontCheckExtension = false, ulong x_nbWordToRead = 0)
        {

            // These checks run before CheckAndRun, so they show their messages even while another
            // job holds the lock.
            if (x_edgeType == DaqProcess.EdgeType.None)
            {
                UserInput.Show("Wrong EdgeType selected, no conversion done", "DAQ to Time Histogram conversion",
                    MessageSeverity.Error);
                ConversionFinished?.Invoke("");
                return;
            }

            // A time-difference histogram works on a single channel, so multi-channel mode is
            // switched off and Channels[0] is used for the output name and the run.
            if (x_edgeType == DaqProcess.EdgeType.TimeDiff && x_channels.MultiChannel)
            {
                UserInput.Show(
                    $"Impossible to perform TIME DIFF histogram with all channels at a time, channel '{x_channels.Channels[0]}' will be selected",
                    "DAQ to Time Histogram conversion", MessageSeverity.Error);
                x_channels.MultiChannel = false;
            }

            CheckAndRun(() =>
            {
                if (!x_dontCheckExtension && string.IsNullOrEmpty(Path.GetExtension(x_file)))
                    x_file += ".daq";

                if (x_nbWordToRead > 0 &&
                    UserInput.Show(
                        $"The default number of words to read in the DAQ file is limited to {x_nbWordToRead}, do you want to continue ?",
                        "DAQ to Time Histogram conversion",
                        UserInputChoices.YesNo, UserInputResponse.Yes) !=
                    UserInputResponse.Yes)
                {
                    ConversionFinished?.Invoke("");
                    return;
                }

                // This is the only job that uses the settable TimeOverflowPeriod.
                m_daqProcess = new DaqProcess(NB_CHANNELS, false, CsvSeparator, m_timeOverflowPeriod, false);

                string filename;
                if (!x_channels.MultiChannel)
                    filename = $"{Path.ChangeExtension(x_file, ".TimeHisto")}.{x_edgeType}.CH{x_channels.Channels[0]}.csv";
                else
                    filename = $"{Path.ChangeExtension(x_file, ".TimeHisto")}.{x_edgeType}.ALL.csv";

                m_daqProcess.startDaqToTimeHisto(x_file, filename, handleEndMenuDaqTo, x_edgeType, x_channels,
                    x_nbWordToRead, x_asynchronous);
            });
        }

        /// <summary>
        /// DaqProcess calls this when a job ends. An empty x_message means the run itself
        /// succeeded, and the written error report then decides what is shown. A non-empty message
        /// is shown with a wording that depends on its severity.
        /// </summary>
        static void handleEndMenuDaqTo(string x_message, DaqProcess.Severity x_severity, string x_title)
        {
            if (x_message == "")
            {
                // A null result means the error files were written; anyErrors tells whether any
                // binning errors were recorded in them. A non-null result is an error text.
                string result = m_daqProcess.writeErrors(out var anyErrors);
                if (result == null)
                {
                    // On success x_message is replaced only here, so a clean run raises
                    // ConversionFinished with an empty string.
                    if (anyErrors)
                    {
                        x_message = "Processing completed but some binning error(s) have been detected and reported into error files";
                        UserInput.Show(x_message, x_title, MessageSeverity.Warning);
                    }
                    else
                    {
                        UserInput.Show("Processing completed without errors", x_title, MessageSeverity.Information);
                    }
                }
                else
                {
                    // The error text becomes the event payload so listeners see why the job
                    // failed.
                    x_message = result;
                    UserInput.Show("Error :" + result, x_title, MessageSeverity.Error);
                }
            }
            else
            {
                // Severity maps to the message box kind: CriticalError shows as Error, Error and
                // Warning both show as Warning, and Info shows as Information.
                switch (x_severity)
                {
                    case DaqProcess.Severity.CriticalError:
                        UserInput.Show("Processing encountered critical error(s): " + x_message, x_title, MessageSeverity.Error);
                        break;
                    case DaqProcess.Severity.Error:
                        UserInput.Show("Processing encountered non blocking error(s): " + x_message, x_title, MessageSeverity.Warning);
                        break;
                    case DaqProcess.Severity.Warning:
                        UserInput.Show("Processing encountered warnings(s): " + x_message, x_title, MessageSeverity.Warning);
                        break;
                    case DaqProcess.Severity.Info:
                        UserInput.Show("Processing info(s): " + x_message, x_title, MessageSeverity.Information);
                        break;
                }
            }

            // The lock is released before the event is raised, so a ConversionFinished handler can
            // start the next job at once.
            m_daqProcess = null;
            ConversionFinished?.Invoke(x_message);
        }

        /// <summary>
        /// Guards against overlapping jobs and turns any exception from x_action into a user
        /// message and a ConversionFinished event with the exception text. Only exceptions thrown
        /// while x_action runs on this call are caught here.
        /// </summary>
        public static void CheckAndRun(Action x_action)
        {
            // A second request while a job is active is rejected with a message only; m_daqProcess
            // and the running job are left untouched.
            if (m_daqProcess != null)
            {
                UserInput.Show("There can be only one CSV conversion at a time", "DAQ processing error",
                    MessageSeverity.Error);
                return;
            }

            try
            {
                x_action();
            }
            catch (Exception e)
            {
                // The lock is cleared so a failed start does not block later jobs.
                m_daqProcess = null;
                UserInput.Show(e.Message, "DAQ processing error", MessageSeverity.Error);
                ConversionFinished?.Invoke(e.Message);
            }
        }
    }
}
