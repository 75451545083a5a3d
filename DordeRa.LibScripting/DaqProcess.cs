/*
 * Reads a binary acquisition file as a stream of 32-bit words, pulling out bit fields by shift and
 * mask, and turns it into one of five outputs: a CSV with one row per word, a GTS/Gate coherency
 * report, an amplitude histogram, a time histogram, or an amplitude plot, each per channel. Each
 * public start method stores its settings in fields and sets up the write and close actions. It
 * then runs the matching process method, either inline or on a background thread. Every process
 * method shares m_abort, ProgressValue and m_nbWordToRead. On every return path it invokes
 * m_close, then the m_end callback with a message, a severity and a title, and then sets
 * m_tProcess back to null. A non-null m_tProcess is what makes every start method refuse a second
 * run. The constructor creates either HistogramData or PlotData, never both, so only the process
 * methods that match that choice can run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using static DramedorFrontEnd.Tools.AmplHistoPlot;
using static DramedorFrontEnd.Tools.AmplPlot;
using UFE_DramedorFrontEnd.Protocol;

namespace DordeRa.LibScripting
{
    /// <summary>
    /// Class for running conversion process from Binary to Text format, to be used for scripting to call the process asynchronously.
    /// </summary>
    public class DaqProcess
    {
        /// <summary>
        /// Word identifier
        /// </summary>
        private enum WordId
        {
            /// <summary>
            /// These values are compared with the byte that UFE_Protocol.Mask.getWordId returns for
            /// each word. Identifiers with no member here fall to the default branch of each
            /// switch.
            /// </summary>
            GateHeader = 0,
            GTSHeader = 1,
            HitTime = 2,
            HitAmplitude = 3,
            GTSTrailer1 = 4,
            GTSTrailer2 = 5,
            GateTrailer = 6,
            GateTime = 7,
            /// <summary>
            /// The numbering jumps from GateTime straight to 0xb, so the values must stay equal to
            /// the identifiers the decoder reports, not to their position in the enum.
            /// </summary>
            HoldTime = 0xb,
            HouseKeeping = 0xe,
            Special = 0xf
        }

        /// <summary>
        /// Columns number for CSV file
        /// </summary>
        private enum Columns
        {
            /// <summary>
            /// The member order sets the column order of the per-word CSV. The header row is built
            /// from these names, so renaming or reordering a member changes both the header and
            /// where each value lands.
            /// </summary>
            WordId = 0,
            BoardId = 1,
            GateType = 2,
            GateNumber = 3,
            GateTime = 4,
            TimeFromGTS = 5,
            GTSTag = 6,
            GTSTime = 7,
            Channel = 8,
            HitId = 9,
            TagId = 10,
            HitEdge = 11,
            HitTime = 12,
            AmplitudeId = 13,
            Amplitude = 14,
            HexWord = 15,
            WordIndex = 16,
            /// <summary>
            /// NbColumns sizes the per-row string array and must stay the last member. The header
            /// loop drops it by stopping one name short, and the row loop stops two short so that
            /// it also leaves out WordIndex.
            /// </summary>
            NbColumns = 17
        }

        /// <summary>
        /// Separator
        /// </summary>
        private string m_csvSeparator;

        /// <summary>
        /// Thread to run asynchronous conversion
        /// </summary>
        private Thread m_tProcess;
        /// <summary>
        /// Action to be called when the thread ends
        /// </summary>
        private Action<string, DaqProcess.Severity, string> m_end;

        /// <summary>
        /// Nb words to read maximum (0 = no max)
        /// </summary>
        private ulong m_nbWordToRead;
        /// <summary>
        /// Starting word in file to read from (0 = first word)
        /// </summary>
        private ulong m_startingWordToRead;
        /// <summary>
        /// Max error bin = NB_BIN_ERRORS_MAX
        /// </summary>
        private const ushort NB_BIN_ERRORS_MAX = 600;

        /// <summary>
        /// Max number of errors detailed in the GTS/Gate check file
        /// </summary>
        private const ushort NB_ERRORS_MAX_IN_FILE = 500;

        /// <summary>
        /// Write CSV action
        /// </summary>
        private Action<string> m_write;

        /// <summary>
        /// Close CSV action
        /// </summary>
        private Action m_close;

        /// <summary>
        /// Writer object for the CSV file.
        /// </summary>
        private StreamWriter m_writer;

        /// <summary>
        /// User external CSV write action setter
        /// </summary>
        public Action<string> ExtWrite { set { m_write = value; } }

        /// <summary>
        /// User external CSV close action setter
        /// </summary>
        public Action ExtClose { set { m_close = value; } }

        /// <summary>
        /// Abort asynchronous process
        /// </summary>
        public void Abort()
        {
            // Only raises the flag. Each processing loop tests it before reading the next word, so
            // a run stops after the current word and still goes through m_close and m_end as
            // usual.
            m_abort = true;
        }

        /// <summary>
        /// Number of channels
        /// </summary>
        public UInt32 NbChannels { get; }

        /// <summary>
        /// Selected Channels for amplitude CSV file
        /// </summary>
        public ChannelsSelection SelectedChannels { get; private set; }

        /// <summary>
        /// Histogram data
        /// </summary>
        public HistogramData HistogramData { get; }

        /// <summary>
        /// Plot data
        /// </summary>
        public PlotData PlotData { get; }

        /// <summary>
        /// Asynchronous process flag.
        /// </summary>
        private bool m_abort;

        /// <summary>
        /// Set to only data without the CSV part
        /// </summary>
        public bool DataOnly { get; set; }

        /// <summary>
        /// Binning Error description list
        /// </summary>
        public List<string> BinErrorDesc { get; private set; }

        /// <summary>
        /// Time Gts+ counter overflow period in ns, must be pass as attributes
        /// </summary>
        public UInt16 TimeGtsOverflowPeriod { get; private set; }

        /// <summary>
        /// TIME GTS Overflow Default value
        /// </summary>
        public const UInt16 TIME_GTS_OVERFLOW_PERIOD = 4000;

        /// <summary>
        /// Input file name
        /// </summary>
        public string FilenameIn { get; private set; }

        /// <summary>
        /// Output file name
        /// </summary>
        public string FilenameOut { get; private set; }

        /// <summary>
        /// Amplitude Id to be selected
        /// </summary>
        public AmplitudeId AmplitudeIdSelected { get; private set; }

        /// <summary>
        /// Edge Type to be selected
        /// </summary>
        public EdgeType EdgeTypeSelected { get; private set; }

        /// <summary>
        /// Progress Value
        /// </summary>
        public double ProgressValue { get; private set; }

        /// <summary>
        /// Std plot X max = 20000
        /// </summary>
        public const UInt16 STD_PLOT_XMAX = 20000;

        /// <summary>
        /// Histo bin = 4096
        /// </summary>
        public const UInt16 HISTO_BIN_NB = 4096;

        /// <summary>
        /// Constructor, Must be done with the channel number and the version used (nb of bits for HG/LG). 
        /// </summary>
        public DaqProcess(UInt16 x_nbChannels, bool x_v2, string x_csvSeparator = ";", UInt16 x_timeGtsOverflowPeriod = TIME_GTS_OVERFLOW_PERIOD, bool x_stdPlot = false)
        {
            // NbChannels bounds the channel loops in the CSV writers and is the limit checked
            // against the channel selection in the start methods.
            NbChannels = x_nbChannels;
            // Exactly one of HistogramData and PlotData is created, and the other stays null. The
            // histogram process methods bail out with "Histogram Data is null" when run on a
            // plot-mode object, and processAmplitude does the same when PlotData is missing.
            if (!x_stdPlot)
            {
                // Each channel gets HISTO_BIN_NB (4096) bins and BinErrorType.NB error counters. A
                // 12-bit amplitude (0 to 4095) can therefore index a bin directly.
                HistogramData = new HistogramData(x_nbChannels, HISTO_BIN_NB, (int)BinErrorType.NB);
            }
            else
            {
                PlotData = new PlotData(x_nbChannels, STD_PLOT_XMAX);
                // Fills one conversion function and one display name per channel, using the
                // housekeeping tables for the version given by x_v2.
                for (int i = 0; i < x_nbChannels; i++)
                {
                    // The copy is needed because a C# for-loop variable is shared across
                    // iterations. Lambdas capturing i directly would all see its final value,
                    // x_nbChannels, rather than their own channel.
                    int index = i;
                    // decodeAmplitude applies this function to each raw 16-bit or 12-bit sample
                    // before storing it, so the plot holds converted values rather than raw
                    // counts.
                    PlotData.Conversion[i] = (UInt16 x_in) => { return HouseKeeping.Convert(index, x_in, x_v2); };
                    // Indexes the chosen name table by channel, so that table must hold at least
                    // x_nbChannels entries.
                    PlotData.Name[i] = x_v2 ? HouseKeeping.HkbChannelName_v2[i] : HouseKeeping.HkbChannelName[i];
                }
            }
            // The separator is placed after every CSV field and inside the error description
            // lines, so every output file this object writes uses it.
            m_csvSeparator = x_csvSeparator;
            // DataOnly starts false, so the CSV part of the histogram and plot runs is produced
            // unless a caller switches it on before starting.
            DataOnly = false;
            // The period is added when a pulse's falling edge lands one tag later than its rising
            // edge in processTimeHisto. The default is TIME_GTS_OVERFLOW_PERIOD, 4000.
            TimeGtsOverflowPeriod = x_timeGtsOverflowPeriod;
            // The list starts empty. The histogram process methods clear and refill it on each
            // run, and writeErrors reads it afterwards.
            BinErrorDesc = new List<string>();
        }

        /// <summary>
        /// Start Data to CSV process.
        /// </summary>
        /// <param name="x_daqFileIn">Data binary file input.</param>
        /// <param name="x_csvFileOut">CSV file to be generated.</param>
        /// <param name="x_end">User action to be executed when process is finished.</param>
        /// <param name="x_nbWordToRead">Number of words to* read, 0 means all.</param>
        /// <param name="x_startingWordToRead">Starting word to read, 0 means start.</param>
        /// <param name="x_asynchronous">Se it to true for asynchronous mode.</param>
        public void startDaqToCsv(string x_daqFileIn, string x_csvFileOut, Action<string, DaqProcess.Severity, string> x_end, UInt64 x_nbWordToRead = 0, UInt64 x_startingWordToRead = 0, bool x_asynchronous = false)
        {
            // m_tProcess is set only by the asynchronous branches and cleared at the end of every
            // process method. A background run still in flight therefore makes this throw, while
            // finished or synchronous runs leave it null.
            if (m_tProcess != null)
            {
                throw new Exception("An asynchronous conversion is already going on");
            }
            // Zero means no limit. Together with the starting word it sets the last word read by
            // processCsv.
            m_nbWordToRead = x_nbWordToRead;
            // A word offset, not a byte offset. processCsv multiplies it by 4 to seek, and a
            // non-zero value also adds the WordIndex column to each row.
            m_startingWordToRead = x_startingWordToRead;
            m_end = x_end;
            // The per-word CSV uses neither selection, so both are reset to None so that stale
            // values from an earlier histogram run are not exposed.
            AmplitudeIdSelected = AmplitudeId.None;
            EdgeTypeSelected = EdgeType.None;

            FilenameIn = x_daqFileIn;
            FilenameOut = x_csvFileOut;

            // Opens the internal CSV file when no write action exists yet or when an internal
            // writer was already made by an earlier run. A fresh object with ExtWrite set keeps
            // the external action and creates no file. A second run after an internal one reopens
            // the target, since close does not clear m_writer.
            if (m_write == null || m_writer != null)
            {
                m_write = write;
                m_writer = File.CreateText(x_csvFileOut);
            }
            // The default close action is used only if ExtClose was never set. An external close
            // action is invoked instead at the end of the run.
            if (m_close == null)
            {
                m_close = close;
            }

            // The background thread does not keep the application alive. In this mode m_end is
            // called from that worker thread, not from the caller's thread.
            if (x_asynchronous)
            {
                m_tProcess = new Thread(processCsv);
                m_tProcess.Name = "ThreadProcessCsv";
                m_tProcess.IsBackground = true;
                m_tProcess.Start();
            }
            else
            {
                // Runs inline on the caller's thread. m_end is invoked before this method returns,
                // and m_tProcess is never set.
                processCsv();
            }
        }

        /// <summary>
        /// Start DAQ to GTS/Gate Check process.
        /// </summary>
        /// <param name="x_daqFileIn">Data binary file input.</param>
        /// <param name="x_end">User action to be executed when process is finished.</param>
        /// <param name="x_nbWordToRead">Number of words to* read, 0 means all.</param>
        /// <param name="x_asynchronous">Se it to true for asynchronous mode.</param>
        public void startGtsAndGateCheck(string x_daqFileIn, string x_fileOut, Action<string, DaqProcess.Severity, string> x_end, UInt64 x_nbWordToRead = 0, bool x_asynchronous = false, bool x_gtsCheck = true, bool x_gateCheck = true, bool x_continuousGts = false, bool x_checkGtsTime = false, int[,] x_gtsTimeWaiver = null)
        {
            // Same re-entry guard as the other start methods; only an asynchronous run still in
            // progress triggers it.
            if (m_tProcess != null)
            {
                throw new Exception("An asynchronous conversion is already going on");
            }
            // Zero reads until the end of the file. This check has no starting-word option, so it
            // always begins at word 0.
            m_nbWordToRead = x_nbWordToRead;
            m_end = x_end;
            AmplitudeIdSelected = AmplitudeId.None;
            EdgeTypeSelected = EdgeType.None;

            FilenameIn = x_daqFileIn;
            FilenameOut = x_fileOut;

            // No CSV writer is opened here, because processGtsAndGateCheck creates its own report
            // file. The current m_close action, internal or external, is still invoked at the end.
            if (m_close == null)
            {
                m_close = close;
            }

            // Each boolean adds one bit. For example, the defaults (gts and gate on, continuous
            // and time off) give Gts | Gate = 3, and the process method then tests each bit on its
            // own.
            GtsAndGateCheckFlags l_flags = (x_gtsCheck ? GtsAndGateCheckFlags.Gts : GtsAndGateCheckFlags.None);
            l_flags |= (x_gateCheck ? GtsAndGateCheckFlags.Gate : GtsAndGateCheckFlags.None);
            l_flags |= (x_continuousGts ? GtsAndGateCheckFlags.ContinuousIncGts : GtsAndGateCheckFlags.None);
            l_flags |= (x_checkGtsTime ? GtsAndGateCheckFlags.GtsTime : GtsAndGateCheckFlags.None);

            // The struct goes to the thread as an object and is unboxed into a copy there, so the
            // configuration cannot change once the run has started.
            GtsAndGateCheck l_obj;
            l_obj.m_flags = l_flags;
            l_obj.m_gtsTimeWaiver = x_gtsTimeWaiver;
            // Column 0 of each row is a current GTS time and column 1 the previous time it may
            // follow, as matched in the GTSTrailer2 check. Any other width is rejected before
            // anything runs.
            if((x_gtsTimeWaiver != null)&&(x_gtsTimeWaiver.GetLength(1) != 2))
            {
                throw new IndexOutOfRangeException("The  format for GTS Time Waiver is int[N,2]");
            }

            if (x_asynchronous)
            {
                m_tProcess = new Thread(processGtsAndGateCheck);
                m_tProcess.Name = "ThreadProcessGtsAndGateCheck";
                m_tProcess.IsBackground = true;
                // Passes the boxed configuration through the parameterized thread start. The
                // synchronous branch calls the same method with the same object.
                m_tProcess.Start(l_obj);
            }
            else
            {
                processGtsAndGateCheck(l_obj);
            }
        }

        /// <summary>
        /// Main function to write a CSV row
        /// </summary>
        /// <param name="x_str"></param>
        private void write(string x_str)
        {
            // The default write action. It needs m_writer, which is opened only by the start
            // methods that assign this action.
            m_writer.WriteLine(x_str);
        }

        /// <summary>
        /// Close CSV file function
        /// </summary>
        private void close()
        {
            // Closes the internal writer if one was ever created. The field itself is kept, and
            // the start methods use that to decide whether to reopen the file.
            m_writer?.Close();
        }

        /// <summary>
        /// Main process function
        /// </summary>
        private void processCsv()
        {
            // Empty means success. The severity passed to m_end is chosen from whether this string
            // is still empty.
            string l_error = "";

            // Progress and the abort flag are reset at the start of every run, so an earlier Abort
            // does not cancel a new run.
            ProgressValue = 0.0;
            m_abort = false;

            if (File.Exists(FilenameIn))
            {
                // Bytes that do not fill a whole word are ignored. For example, a 10-byte file
                // counts as 2 words.
                UInt64 l_nbWords = (UInt64)new FileInfo(FilenameIn).Length / 4;
                // A start position at or beyond the last whole word skips reading entirely and
                // reports "Starting word is greater than file size".
                if (m_startingWordToRead < l_nbWords)
                {
                    UInt64 l_wordNb = 0;

                    // Shared read/write access lets the file be opened while another process still
                    // holds it for writing.
                    FileStream l_fs = File.Open(FilenameIn, System.IO.FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    if (m_startingWordToRead > 0)
                    {
                        // Seeks to byte start × 4. l_wordNb begins at the start index so that word
                        // numbers and the WordIndex column stay absolute positions in the file.
                        l_fs.Seek((Int64)m_startingWordToRead * 4, System.IO.SeekOrigin.Begin);
                        l_wordNb = m_startingWordToRead;
                    }
                    BinaryReader l_reader = new BinaryReader(l_fs);


                    // Size of buffer is limited by selection and rounded down to the multiple of 4bytes. No size conversion to avoid potential overflow
                    if ((m_nbWordToRead > 0) && ((m_nbWordToRead + m_startingWordToRead) < l_nbWords)) {l_nbWords = m_nbWordToRead + m_startingWordToRead;}
                    // By now l_nbWords holds the absolute index to stop at: the start plus the
                    // count when that ends inside the file, otherwise the file's word total.
                    try
                    {
                        bool l_continue = true;
                        bool l_gateNotRead = false;
                        // The gate number from the last gate header A or gate trailer. It is
                        // repeated on the following GateHeader B and GateTime rows, which carry no
                        // number of their own.
                        UInt32 l_previousGateId = 0;
                        // The tag from the last GTS header or first trailer. It fills the tag
                        // column of the second trailer row, which has only a time field.
                        UInt32 l_previousGTSId = 0;
                        string l_csvRow = "";
                        // Writes every column name except NbColumns, each followed by the
                        // separator, so the header always includes WordIndex and ends with a
                        // trailing separator.
                        for (int i = 0; i < Enum.GetNames(typeof(Columns)).Length - 1; i++)
                        {
                            l_csvRow += Enum.GetNames(typeof(Columns))[i] + m_csvSeparator;
                        }
                        m_write(l_csvRow);
                        
                        // An array of empty (null) entries used as a template. Each word clones
                        // it, so columns a word type does not set print as empty fields.
                        string[] l_csvColumn = new string[(int)Columns.NbColumns];
                        UInt32 l_number;
                        UInt32 l_mask;
                        byte l_type;
                        // With a count of zero the word bound is ignored and the loop ends when
                        // ReadUInt32 hits end of file. With a count, it stops at the absolute end
                        // index, after an abort, or on the first exception.
                        while (l_continue && ((l_wordNb < l_nbWords) || (m_nbWordToRead == 0)) && !m_abort)
                        {
                            // The fraction of the end index reached. With a non-zero start,
                            // progress begins at start divided by that index rather than at 0.
                            ProgressValue = (double)l_wordNb / (double)l_nbWords;

                            try
                            {
                                // BinaryReader reads the four bytes little-endian. At end of file
                                // it throws EndOfStreamException, which the catch below treats as
                                // a normal finish.
                                UInt32 l_data = l_reader.ReadUInt32();
                                l_wordNb++;

                                // A fresh copy of the template for each row, so values from the
                                // previous word never carry into this one.
                                string[] l_csvRowData = (string[])l_csvColumn.Clone();

                                l_type = UFE_Protocol.Mask.getWordId(l_data);

                                switch (l_type)
                                {
                                    // Bit 19 splits the gate header into its A and B halves. For
                                    // the A half of a gate-header word 0x00A50012, board = bits
                                    // 20–27 = 10, gate type = bits 16–18 = 5, and gate number =
                                    // bits 0–15 = 18.
                                    case (byte)WordId.GateHeader: // 0 or 1 for A/B gate ID
                                        if (((l_data >> 19) & 0x1) == 0)
                                        {
                                            l_csvRowData[(int)Columns.WordId]  = WordId.GateHeader.ToString() + "A";
                                            l_mask = 0xFF;
                                            l_csvRowData[(int)Columns.BoardId]  = ((l_data >> 20) & l_mask).ToString();
                                            l_mask = 0x7;
                                            l_csvRowData[(int)Columns.GateType]  = ((l_data >> 16) & l_mask).ToString();
                                            l_mask = 0xFFFF;
                                            // Stored so that the B half and any following GateTime
                                            // word can print the same gate number.
                                            l_previousGateId =  (l_data & l_mask);
                                            l_csvRowData[(int)Columns.GateNumber] = l_previousGateId.ToString();
                                            l_gateNotRead = false;
                                        }
                                        else
                                        {
                                            // The B half holds an 11-bit gate time in bits 0–10
                                            // instead of a type and number. It also carries the
                                            // board in bits 20–27.
                                            l_csvRowData[(int)Columns.WordId]  = WordId.GateHeader.ToString() + "B";
                                            l_mask = 0xFF;
                                            l_csvRowData[(int)Columns.BoardId] = ((l_data >> 20) & l_mask).ToString();
                                            l_mask = 0x7FF;
                                            l_csvRowData[(int)Columns.GateTime] = (l_data & l_mask).ToString();
                                            if(l_gateNotRead)
                                            {
                                                l_previousGateId++;
                                                l_csvRowData[(int)Columns.GateNumber] = l_previousGateId.ToString() + " *";
                                            }
                                            else
                                            {
                                                l_csvRowData[(int)Columns.GateNumber] = l_previousGateId.ToString();
                                            }
                                            l_gateNotRead = false;
                                        }
                                        break;

                                    // Bit 19 marks the start or end of the hold. The 11-bit low
                                    // field is written to the TimeFromGTS column, and the board
                                    // comes from bits 20–27 as for gate words.
                                    case (byte)WordId.HoldTime: 
                                        if (((l_data >> 19) & 0x1) == 0)
                                        {
                                            l_csvRowData[(int)Columns.WordId ] = WordId.HoldTime.ToString() + "-Start";
                                        }
                                        else
                                        {
                                            l_csvRowData[(int)Columns.WordId ] = WordId.HoldTime.ToString() + "-End";
                                        }
                                        l_mask = 0xFF;
                                        l_csvRowData[(int)Columns.BoardId]  = ((l_data >> 20) & l_mask).ToString();
                                        l_mask = 0x7FF;
                                        l_csvRowData[(int)Columns.TimeFromGTS] = (l_data & l_mask).ToString();
                                        break;

                                    // The GTS tag is the low 28 bits, and its two lowest bits go
                                    // to the TagId column. For example, tag 6 gives TagId 2, the
                                    // same 2-bit value that hit words carry in bits 15–16.
                                    case (byte)WordId.GTSHeader:
                                        l_csvRowData[(int)Columns.WordId ]  = WordId.GTSHeader.ToString();
                                        l_mask = 0xFFFFFFF;
                                        l_previousGTSId = (l_data & l_mask);
                                        l_csvRowData[(int)Columns.GTSTag] = l_previousGTSId.ToString();
                                        l_csvRowData[(int)Columns.TagId] = (l_previousGTSId & 0x3).ToString(); 
                                        break;

                                    // Hit fields are channel in bits 20–27, edge in bit 14 (0 =
                                    // rising), tag id in bits 15–16, hit id in bits 17–19 and a
                                    // 13-bit time in bits 0–12.
                                    case (byte)WordId.HitTime:
                                        l_csvRowData[(int)Columns.WordId]  = WordId.HitTime.ToString();
                                        l_mask = 0xFF;
                                        l_csvRowData[(int)Columns.Channel]  = ((l_data >> 20) & l_mask).ToString();
                                        if (((l_data >> 14) & 0x1) == 0)
                                        {
                                            l_csvRowData[(int)Columns.HitEdge ]  = EdgeType.RisingEdge.ToString();
                                        }
                                        else
                                        {
                                            l_csvRowData[(int)Columns.HitEdge ]  = EdgeType.FallingEdge.ToString();
                                        }
                                        l_mask = 0x3;
                                        l_csvRowData[(int)Columns.TagId ]  = ((l_data >> 15) & l_mask).ToString();
                                        l_mask = 0x7;
                                        l_csvRowData[(int)Columns.HitId ]  = ((l_data >> 17) & l_mask).ToString();
                                        l_mask = 0x1FFF;
                                        l_csvRowData[(int)Columns.HitTime ]  = (l_data & l_mask).ToString();
                                        break;

                                    // Amplitude words share the channel, tag and hit fields with
                                    // time words. A 3-bit amplitude id in bits 12–14 replaces the
                                    // edge bit, and the amplitude is the low 12 bits.
                                    case (byte)WordId.HitAmplitude:
                                        l_csvRowData[(int)Columns.WordId ] = WordId.HitAmplitude.ToString();
                                        l_mask = 0xFF;
                                        l_csvRowData[(int)Columns.Channel ]  = ((l_data >> 20) & l_mask).ToString();
                                        l_mask = 0x3;
                                        l_csvRowData[(int)Columns.TagId ]  = ((l_data >> 15) & l_mask).ToString();
                                        l_mask = 0x7;
                                        l_csvRowData[(int)Columns.HitId ]  = ((l_data >> 17) & l_mask).ToString();
                                        l_mask = 0x7;
                                        // Only ids 2 and 3, the values of CompareHG and CompareLG,
                                        // are named. Every other id, including Housekeeping, is
                                        // written as "Error".
                                        switch ((l_data >> 12) & l_mask)
                                        {
                                            case (byte)AmplitudeId.CompareHG:
                                                l_csvRowData[(int)Columns.AmplitudeId ]  = AmplitudeId.CompareHG.ToString();
                                                break;
                                            case (byte)AmplitudeId.CompareLG:
                                                l_csvRowData[(int)Columns.AmplitudeId ] = AmplitudeId.CompareLG.ToString();
                                                break;
                                            default:
                                                l_csvRowData[(int)Columns.AmplitudeId ]  = "Error";
                                                break;
                                        }
                                        l_mask = 0xFFF;
                                        l_csvRowData[(int)Columns.Amplitude ]  = (l_data & l_mask).ToString();
                                        break;

                                    // The first trailer repeats the 28-bit tag. It replaces the
                                    // remembered tag so the second trailer row shows the trailer's
                                    // own tag.
                                    case (byte)WordId.GTSTrailer1:
                                        l_csvRowData[(int)Columns.WordId ] = WordId.GTSTrailer1.ToString();
                                        l_mask = 0xFFFFFFF;
                                        l_previousGTSId = (l_data & l_mask);
                                        l_csvRowData[(int)Columns.GTSTag ]  = l_previousGTSId.ToString();
                                        break;

                                    // Bit 27 (0x8000000) marks whether the GTS period carried
                                    // data, and the low 20 bits are the GTS time.
                                    case (byte)WordId.GTSTrailer2:
                                        l_csvRowData[(int)Columns.WordId ] = WordId.GTSTrailer2.ToString();
                                        l_mask = 0x8000000;
                                        if ((l_data & l_mask) == l_mask)
                                        {
                                            l_csvRowData[(int)Columns.WordId] += " (Data)";
                                        }
                                        else
                                        {
                                            l_csvRowData[(int)Columns.WordId ] += " (No Data)";
                                        }
                                        l_mask = 0xFFFFF;
                                        l_csvRowData[(int)Columns.GTSTime ]  = (l_data & l_mask).ToString();
                                        l_csvRowData[(int)Columns.GTSTag ]  = l_previousGTSId.ToString();
                                        break;

                                    // The trailer has the same board, type and number layout as
                                    // the A header. Its number is also remembered for any GateTime
                                    // word that follows.
                                    case (byte)WordId.GateTrailer:
                                        l_csvRowData[(int)Columns.WordId ] = WordId.GateTrailer.ToString();
                                        l_mask = 0xFF;
                                        l_csvRowData[(int)Columns.BoardId ]  = ((l_data >> 20) & l_mask).ToString();
                                        l_mask = 0x7;
                                        l_csvRowData[(int)Columns.GateType ]  = ((l_data >> 16) & l_mask).ToString();
                                        l_mask = 0xFFFF;
                                        l_previousGateId = l_data & l_mask;
                                        l_csvRowData[(int)Columns.GateNumber ]  = l_previousGateId.ToString(); // For physics
                                        break;

                                    // The GateTime word carries a 28-bit time. Its gate number
                                    // column is copied from the most recent header A or trailer.
                                    case (byte)WordId.GateTime:
                                        l_csvRowData[(int)Columns.WordId ] = WordId.GateTime.ToString();
                                        l_mask = 0xFFFFFFF;
                                        l_csvRowData[(int)Columns.GateTime ]  = (l_data & l_mask).ToString();
                                        l_csvRowData[(int)Columns.GateNumber ]  = l_previousGateId.ToString();
                                        break;

                                    // The low 20 bits are matched against exact codes first. Any
                                    // other value with a non-zero low 16 bits is shown as an error
                                    // mask of at least four hex digits, so 0x00005 prints
                                    // "0x0005". A value such as 0x30000, with low 16 bits at zero,
                                    // prints "Unknown".
                                    case (byte)WordId.Special:
                                        l_csvRowData[(int)Columns.WordId ] = WordId.Special.ToString();
                                        l_mask = 0xFF;
                                        l_csvRowData[(int)Columns.BoardId ]  = ((l_data >> 20) & l_mask).ToString();
                                        l_number = l_data & 0xFFFFF;
                                        switch (l_number)
                                        {
                                            case 0x10000:
                                                l_csvRowData[(int)Columns.WordId] += " / DAQ END";
                                                break;
                                            case 0x20000:
                                                l_csvRowData[(int)Columns.WordId] += " / GTS TAG RESET";
                                                break;
                                            case 0x40000:
                                                l_csvRowData[(int)Columns.WordId] += " / GATE NUMBER RESET";
                                                break;
                                            case 0x60000:
                                                l_csvRowData[(int)Columns.WordId] += " / GTS TAG + GATE NUMBER RESET";
                                                break;
                                            case UInt32 _ when (l_number & 0xFFFF) > 0:
                                                l_csvRowData[(int)Columns.WordId] += " / ERRORS = " + string.Format("0x{0:X4}", l_number);
                                                break;
                                            default:
                                                l_csvRowData[(int)Columns.WordId] += " / Unknown";
                                                break;
                                        }
                                        break;

                                    // Word identifiers with no case here are written as their
                                    // numeric value; no other field of the word is decoded.
                                    default:
                                        l_csvRowData[(int)Columns.WordId ] = UFE_Protocol.Mask.getWordId(l_data).ToString();
                                        break;
                                }
                                // String representation of Hexa data word
                                l_csvRowData[(int)Columns.HexWord ] = String.Format("0x{0:X}", l_data);

                                // The row holds the 16 columns from WordId through HexWord.
                                // WordIndex is appended only when reading started past word 0, so
                                // with the default start the rows have one field fewer than the
                                // header.
                                int l_columns = Enum.GetNames(typeof(Columns)).Length - 2;
                                if(m_startingWordToRead != 0)
                                {
                                    // l_wordNb has already been incremented, so the index is
                                    // one-based. The first word after seeking to word 100 is shown
                                    // as 101.
                                    l_csvRowData[(int)Columns.WordIndex ] = l_wordNb.ToString();
                                    l_columns++;
                                }
                                l_csvRow = "";
                                // Every field, empty or not, is followed by the separator, which
                                // keeps each column at a fixed position in the row.
                                for (int i = 0; i < l_columns; i++)
                                {
                                    l_csvRow += l_csvRowData[i] + m_csvSeparator;
                                }
                                m_write(l_csvRow);
                            }
                            catch (Exception l_exception)
                            {
                                // Any read or write exception ends the loop. Reaching end of file
                                // gives no message, while other failures set l_error and so make
                                // the run end with Error severity.
                                l_continue = false;
                                if (!(l_exception is EndOfStreamException))
                                {
                                    l_error = "IO access during read or write file" + l_exception.Message;
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Reached only for exceptions outside the per-word try, such as writing
                        // the header row.
                        l_error = "IO access during write file";
                    }
                    // The reader and stream are closed on every path that opened them, whether the
                    // loop finished, was aborted or hit an error.
                    l_reader.Close();
                    l_fs.Close();
                }
                else
                {
                    // The start index is not below the number of whole words in the file, so
                    // nothing is read.
                    l_error = "Starting word is greater than file size";
                }
            }
            else
            {
                // The input path was checked when the process ran, not when it was started, so a
                // file removed in between lands here.
                l_error = "Input file doesn't exist anymore, impossible to convert";
            }
            // The close action runs before m_end, so the output file is already flushed and
            // released when the callback fires.
            m_close?.Invoke();
            // The severity is Info when l_error is empty and Error otherwise. The last argument is
            // the title passed to the callback.
            m_end(l_error, l_error != "" ? Severity.Error : Severity.Info, "DAQ to CSV");
            // Cleared after synchronous runs too, where it was already null. This is what allows
            // the next start call.
            m_tProcess = null;
        }

        /// <summary>
        /// Decode amplitude word for histogram data
        /// </summary>
        /// <param name="x_word"></param>
        /// <param name="x_amplitudeId"></param>
        /// <param name="x_histo"></param>
        /// <returns>Return true if there is any error</returns>
        public static bool decodeAmplitudeHisto(UInt32 x_word, AmplitudeId x_amplitudeId, HistogramData x_histo)
        {
            // Called once per word by processAmplitudeHisto. Words that are not amplitude words,
            // or whose id differs from x_amplitudeId, are ignored and return false.
            UInt32 l_mask;
            bool l_error = false;
            if (UFE_Protocol.Mask.getWordId(x_word) == (UInt32)WordId.HitAmplitude)
            {
                l_mask = 0x7;
                // Bits 12–14 must equal the requested AmplitudeId value. Because the field has 3
                // bits, Housekeeping (8) and None (9) never match, and with them nothing is
                // binned.
                if (((x_word >> 12) & l_mask) == (UInt32)x_amplitudeId)
                {
                    l_mask = 0xFF;
                    byte l_channel = (byte)((x_word >> 20) & l_mask);
                    l_mask = 0xFFF;
                    // The 12-bit amplitude is used directly as the bin index, so each channel's
                    // Data array needs at least 4096 entries, the HISTO_BIN_NB the constructor
                    // gives.
                    ushort l_amplitude = (ushort)((x_word) & l_mask);
                    // The only case that returns true is a channel number of NbChannels or more.
                    // The caller counts it as an out-of-range channel, and the word is not binned.
                    if (l_channel < x_histo.NbChannels)
                    {
                        // Both counters stop at UInt64.MaxValue instead of wrapping back to zero.
                        if (x_histo.Data[l_channel][l_amplitude] < UInt64.MaxValue)
                        {
                            x_histo.Data[l_channel][l_amplitude]++;
                        }
                        // Count of events in histogram. No overload computation
                        if (x_histo.NbBinEvents[l_channel] < UInt64.MaxValue)
                        {
                            x_histo.NbBinEvents[l_channel]++;
                        }
                    }
                    else
                    {
                        l_error = true;
                    }
                }
            }
            return l_error;
        }

        /// <summary>
        /// Binning error
        /// </summary>
        public enum BinErrorType
        {
            /// <summary>
            /// The values index the second dimension of HistogramData.BinErrors. writeErrors casts
            /// each column index back to this enum to label its rows, so the order decides the row
            /// order of the error-count file.
            /// </summary>
            RISING_AFTER_RISING,
            FALLING_AFTER_FALLING,
            WRONG_TAG_ID,
            WRONG_HIT_ID,
            OUT_OF_RANGE_BINING_INDEX,
            OUT_OF_RANGE_CHANNEL,
            /// <summary>
            /// NB is the count of the real error types and is passed to the constructor to size
            /// each channel's error array; it must stay last.
            /// </summary>
            NB
        }

        /// <summary>
        /// Stores one converted sample per matching word at the channel's next free position,
        /// Index[channel], and then advances that position. It returns false only when every
        /// channel has reached Xmax, which ends processAmplitude's loop. Words that are ignored or
        /// that land on a full channel still return true.
        /// </summary>
        private static bool decodeAmplitude(UInt32 x_word, DaqProcess.AmplitudeId x_amplitudeId, PlotData x_data)
        {
            // Index.Min() is the least-filled channel. Once even that one has reached Xmax, there
            // is nowhere left to store anything.
            if (x_data.Index.Min() >= x_data.Xmax)
            {
                return false;
            }
            UInt32 l_mask;
            if (x_amplitudeId != AmplitudeId.Housekeeping)
            {
                // For HG/LG selections only amplitude words with the same 3-bit id in bits 12–14
                // are kept. The value is the 12-bit amplitude in bits 0–11.
                if (UFE_Protocol.Mask.getWordId(x_word) == (UInt32)WordId.HitAmplitude)
                {
                    l_mask = 0x7;
                    if (((x_word >> 12) & l_mask) == (UInt32)x_amplitudeId)
                    {
                        l_mask = 0xFF;
                        byte l_channel = (byte)((x_word >> 20) & l_mask);
                        l_mask = 0xFFF;
                        ushort l_data = (ushort)((x_word) & l_mask);
                        if (l_channel < x_data.NbChannels)
                        {
                            if (x_data.Index[l_channel] < x_data.Xmax)
                            {
                                // The per-channel conversion is applied when one is set. Plot mode
                                // in the constructor sets one for every channel, so stored values
                                // are converted units, not raw counts.
                                x_data.Data[l_channel][x_data.Index[l_channel]] = (x_data.Conversion[l_channel]!=null) ? x_data.Conversion[l_channel](l_data) : l_data;
                                x_data.Index[l_channel]++;
                            }
                        }
                    }
                }
            }
            else
            {
                // The Housekeeping selection reads a different word type. Its channel is 5 bits at
                // 16–20, giving up to 32 channels, and its value is the low 16 bits.
                if (UFE_Protocol.Mask.getWordId(x_word) == (UInt32)WordId.HouseKeeping)
                {
                    l_mask = 0x1F;
                    byte l_channel = (byte)((x_word >> 16) & l_mask);
                    l_mask = 0xFFFF;
                    ushort l_data = (ushort)((x_word) & l_mask);
                    if (l_channel < x_data.NbChannels)
                    {
                        // A channel that is already full ignores further samples, while other
                        // channels keep filling until all of them reach Xmax.
                        if (x_data.Index[l_channel] < x_data.Xmax)
                        {
                            x_data.Data[l_channel][x_data.Index[l_channel]] = (x_data.Conversion[l_channel] != null) ? x_data.Conversion[l_channel](l_data) : l_data;
                            x_data.Index[l_channel]++;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Gts and Gate check configuration
        /// </summary>
        private struct GtsAndGateCheck
        {
            /// <summary>
            /// The set of checks to run, as built by startGtsAndGateCheck from its booleans.
            /// </summary>
            public GtsAndGateCheckFlags m_flags;
            /// <summary>
            /// Null when no times are exempted. Otherwise it holds N rows of (current time,
            /// previous time) pairs.
            /// </summary>
            public int[,] m_gtsTimeWaiver;
        }

        /// <summary>
        /// Gts and Gate check flags
        /// </summary>
        [Flags]
        private enum GtsAndGateCheckFlags : int
        {
            /// <summary>
            /// Bits combine freely. Gts and Gate turn on the tag and number checks, GtsTime turns
            /// on the time sequence check, and ContinuousIncGts relaxes the GTS tag checks after a
            /// gate header B.
            /// </summary>
            None = 0,
            Gts = 1,
            Gate = 2,
            ContinuousIncGts = 0x04,
            GtsTime = 0x08
        }


        /// <summary>
        /// Walks the words as a state machine. Each header marks a bracket as open, each trailer
        /// closes it, and some words record which word identifier must come next. Mismatches are
        /// written to "&lt;output base&gt;-GtsGateErr.txt". Anomalies in the first 99 words or in
        /// the last 50 are written as "Info" and counted as warnings; all others count as errors.
        /// </summary>
        private void processGtsAndGateCheck(object x_check)
        {
            // Unboxes the configuration given to the thread or passed by the synchronous call.
            GtsAndGateCheck l_config = (GtsAndGateCheck)x_check;
            GtsAndGateCheckFlags l_checkFlags = l_config.m_flags;

            string l_error = "";
            ProgressValue = 0.0;
            m_abort = false;
            // Error details stop being written once NB_ERRORS_MAX_IN_FILE (500) is reached, but
            // the count keeps going so the summary stays exact.
            UInt64 l_numberOfErrors = 0;
            UInt64 l_numberOfWarnings = 0;
            StreamWriter l_fileResult;
            string l_fileErr = "";
            if (File.Exists(FilenameIn))
            {
                BinaryReader l_reader = new BinaryReader(File.Open(FilenameIn, System.IO.FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                // Only the file length is used here. When the count limit is below the number of
                // words in the file, l_nbWords is replaced by it.
                UInt64 l_nbWords = (UInt64)new FileInfo(FilenameIn).Length / 4;
                if ((m_nbWordToRead > 0) && (m_nbWordToRead < l_nbWords)) { l_nbWords = m_nbWordToRead; }
                // Marks the last 50 words as the end zone. For example, with 1000 words the zone
                // starts after word 950. A file of 50 words or fewer has no end zone, and only the
                // first-100 rule applies.
                UInt64 l_stopTime = (l_nbWords > 50) ? l_nbWords - 50 : l_nbWords;
                try
                {
                    // Without an output name nothing is read or checked. The reader is closed and
                    // the callback gets an empty message.
                    if (!string.IsNullOrEmpty(FilenameOut))
                    {
                        // Drops the extension, so "run1.csv" becomes "run1" and the report goes to
                        // "run1-GtsGateErr.txt". The same base is used in the final message.
                        l_fileErr = Path.ChangeExtension(FilenameOut, null);
                        string l_fileRes = l_fileErr + "-GtsGateErr.txt";
                        l_fileResult = File.CreateText(l_fileRes);

                        UInt64 l_wordNb = 0;
                        bool l_continue = true;
                        // Previous tag and number start at 0, so the first header is compared with
                        // 1. The first mismatch of each kind is absorbed by the start flags below.
                        UInt32 l_gtsIdPrev = 0;
                        UInt32 l_gateIdPrev = 0;
                        // A signed int so that -1 can mark "a gate header was just seen", which
                        // the GTS time check handles as a special case.
                        int l_timePrev = 0;
                        // A trailer or header number check reports only when its bit is already
                        // set; otherwise the byte is set and nothing is reported. Each branch
                        // assigns the whole byte (0x1 or 0x2), so setting one bit clears the
                        // other.
                        byte l_gateIdFlags = 0;
                        // True from a gate header A until its trailer. A second header while it is
                        // still true means the trailer is missing, and a gate trailer is processed
                        // only while it is true.
                        bool l_gateHeader = false;
                        bool l_gtsHeader = false;
                        // When set, the next word alone is checked against l_dataExpected, and
                        // also against l_maskValue/l_expectedValue if l_warning is set. Both flags
                        // are cleared after that word.
                        bool l_dataError = false;

                        // False until the first checked second GTS trailer, whose time is only
                        // recorded because there is no earlier time to compare with.
                        bool l_firstGtsTimeWC = false;
                        // The first GTS tag gap of the run only sets this flag. Later gaps are
                        // reported, so a file that starts in the middle of a tag sequence raises
                        // no error.
                        bool l_startTimeWC = false;

                        WordId l_dataExpected = WordId.Special;
                        UInt32 l_maskValue = 0;
                        UInt32 l_expectedValue = 0;
                        bool l_warning = false;
                        // Set by a gate header B when ContinuousIncGts is on. It suppresses the
                        // next GTS header gap check and trailer tag check, and is cleared by the
                        // next GTS header.
                        bool l_currentGtsTimeWC = false;

                        // The bound is m_nbWordToRead itself, not l_nbWords. With zero the loop
                        // runs to end of file, and l_nbWords serves only as the progress
                        // denominator.
                        while (l_continue && ((l_wordNb < m_nbWordToRead) || (m_nbWordToRead == 0)) && !m_abort)
                        {
                            ProgressValue = (double)l_wordNb / (double)l_nbWords;
                            try
                            {
                                UInt32 l_data = l_reader.ReadUInt32();
                                l_wordNb++;
                                UInt32 l_number;
                                
                                int l_wordId = UFE_Protocol.Mask.getWordId(l_data);
                                // Applies the expectation left by the previous word. For example,
                                // after a gate header A the next word must again be a gate header
                                // and must have bit 19 (0x80000) set, which is the B half.
                                if(l_dataError)
                                {
                                    if((int)l_dataExpected != l_wordId)
                                    {
                                        WordId l_wordTypeRead = (WordId)l_wordId;
                                        // A wrong word identifier in the start or end zone is an
                                        // Info line and a warning; elsewhere it is an error.
                                        if((l_wordNb < 100)|(l_wordNb > l_stopTime))
                                        {
                                            l_fileResult.WriteLine($"Info {l_numberOfWarnings}:Expected WordId [{l_dataExpected.ToString()}], read WordId [{l_wordTypeRead.ToString()}] at word {l_wordNb}");
                                            l_numberOfWarnings++;
                                        }
                                        else
                                        {
                                            if (l_numberOfErrors < NB_ERRORS_MAX_IN_FILE)
                                            {
                                                l_fileResult.WriteLine($"Error {l_numberOfErrors}:Expected WordId [{l_dataExpected.ToString()}], read WordId [{l_wordTypeRead.ToString()}] at word {l_wordNb}");
                                            }
                                            l_numberOfErrors++;
                                        }
                                    }
                                    else if(l_warning && ((l_data & l_maskValue) != l_expectedValue))
                                    {
                                        if((l_wordNb < 100)|(l_wordNb > l_stopTime))
                                        {
                                            l_fileResult.WriteLine($"Info {l_numberOfWarnings} : WordId [{l_dataExpected.ToString()}], expected masked value [{l_expectedValue.ToString()}], read word [{l_data.ToString()}], masked [{(l_data & l_maskValue).ToString()}] at word {l_wordNb}");
                                            l_numberOfWarnings++;
                                        }
                                        else
                                        {
                                            if (l_numberOfErrors < NB_ERRORS_MAX_IN_FILE)
                                            {
                                                l_fileResult.WriteLine($"Info {l_numberOfWarnings}: WordId [{l_dataExpected.ToString()}], expected masked value [{l_expectedValue.ToString()}], read word [{l_data.ToString()}], masked [{(l_data & l_maskValue).ToString()}] at word {l_wordNb}");
                                            }
                                            l_numberOfErrors++;
                                        }
                                    }
                                    // The expectation covers exactly one word and is cleared
                                    // whether or not that word matched.
                                    l_dataError = false;
                                    l_warning = false;
                                }
                                switch (l_wordId)
                                {
                                    case (byte)WordId.GateHeader:
                                        // Gate header words are ignored entirely unless the Gate
                                        // check is enabled.
                                        if((l_checkFlags & GtsAndGateCheckFlags.Gate) == GtsAndGateCheckFlags.Gate)
                                        {
                                            // Only the A half (bit 19 clear) carries the 16-bit
                                            // gate number that is checked.
                                            if (((l_data >> 19) & 0x1) == 0)
                                            {
                                                l_number = (l_data & 0xFFFF);

                                                // A new A header while the previous gate is still
                                                // open means its trailer never came.
                                                if(l_gateHeader)
                                                {
                                                    if((l_wordNb < 100)|(l_wordNb > l_stopTime))
                                                    {
                                                        l_fileResult.WriteLine($"Info {l_numberOfWarnings}:Gate Trailer not found for Gate Header Tag[{l_gateIdPrev}], read Gate Header Tag[{l_number}] at word {l_wordNb}");
                                                        l_numberOfWarnings++;
                                                    }
                                                    else
                                                    {
                                                        if (l_numberOfErrors < NB_ERRORS_MAX_IN_FILE)
                                                        {
                                                            l_fileResult.WriteLine($"Error {l_numberOfErrors}:Gate Trailer not found for Gate Header Tag[{l_gateIdPrev}], read Gate Header Tag[{l_number}] at word {l_wordNb}");
                                                        }
                                                        l_numberOfErrors++;
                                                    }
                                                }

                                                //Compare Previous Gate Id + 1
                                                if (l_number != ((l_gateIdPrev + 1) & 0xFFFF))
                                                {
                                                    if (((l_gateIdFlags) & 0x1) == 0x1)
                                                    {
                                                        if((l_wordNb < 100)|(l_wordNb > l_stopTime))
                                                        {
                                                            l_fileResult.WriteLine($"Info {l_numberOfWarnings}:Gate Header Number is not equal to previous Header Number + 1, read Number[{l_number}] for previous Number[{l_gateIdPrev}] at word {l_wordNb}");
                                                            l_numberOfWarnings++;
                                                        }
                                                        else
                                                        {
                                                            if (l_numberOfErrors < NB_ERRORS_MAX_IN_FILE)
                                                            {
                                                                l_fileResult.WriteLine($"Error {l_numberOfErrors}:Gate Header Number is not equal to previous Header Number + 1, read Number[{l_number}] for previous Number[{l_gateIdPrev}] at word {l_wordNb}");
                                                            }
                                                            l_numberOfErrors++;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        l_gateIdFlags = 0x1;
                                                    }
                                                }

                                                l_gateHeader = true;
                                                l_gateIdPrev = l_number;
                                                // -1 tells the GTS time check that a gate has just
                                                // started, which allows the next time to restart at
                                                // 0 or 1.
                                                l_timePrev = -1;

                                                // Requires the very next word to be the B half of
                                                // this header, checked by identifier and by bit 19.
                                                l_dataError = true;
                                                l_dataExpected = WordId.GateHeader;
                                                l_warning = true;
                                                l_maskValue = 0x00080000;
                                                l_expectedValue = l_maskValue;
                                            }
                                            else
                                            {
                                                // After the B half the next word must be a GateTime
                                                // word.
                                                l_dataError = true;
                                                l_dataExpected = WordId.GateTime;
                                                // Lost of gate time counter
                                                l_currentGtsTimeWC = (l_checkFlags & GtsAndGateCheckFlags.ContinuousIncGts) == GtsAndGateCheckFlags.ContinuousIncGts;
                                            }
                                        }
                                        break;

                                    case (byte)WordId.GTSHeader:
                                        // GTS header words are ignored unless the Gts check is
                                        // enabled.
                                        if((l_checkFlags & GtsAndGateCheckFlags.Gts) == GtsAndGateCheckFlags.Gts)
                                        {
                                            // The GTS tag is the low 28 bits, the same width used
                                            // for the sequence comparison.
                                            l_number = l_data & 0xFFFFFFF;

                                                // A header while the previous GTS is still open
                                                // means its first trailer is missing.
                                                if(l_gtsHeader)
                                                {
                                                    if((l_wordNb < 100)|(l_wordNb > l_stopTime))
                                                    {
                                                        l_fileResult.WriteLine($"Info {l_numberOfWarnings}:GTS Trailer not found for GTS Header Tag[{l_gtsIdPrev}], read GTS Header Tag[{l_number}] at word {l_wordNb}");
                                                        l_numberOfWarnings++;
                                                    }
                                                    else
                                                    {
                                                        if (l_numberOfErrors < NB_ERRORS_MAX_IN_FILE)
                                                        {
                                                            l_fileResult.WriteLine($"Error {l_numberOfErrors}:GTS Trailer not found for GTS Header Tag[{l_gtsIdPrev}], read GTS Header Tag[{l_number}] at word {l_wordNb}");
                                                        }
                                                        l_numberOfErrors++;
                                                    }
                                                }

                                                //Compare Previous GTS Tag + 1
                                                if (l_number != ((l_gtsIdPrev + 1) & 0xFFFFFFF))
                                                {
                                                    // A gap right after a gate header B with
                                                    // ContinuousIncGts is skipped without being
                                                    // reported, and it does not consume the one-time
                                                    // start allowance.
                                                    if(!l_currentGtsTimeWC)
                                                    {
                                                        if (l_startTimeWC)
                                                        {
                                                            if((l_wordNb < 100)|(l_wordNb > l_stopTime))
                                                            {
                                                                l_fileResult.WriteLine($"Info {l_numberOfWarnings}:GTS Header Tag is not equal to previous Header Tag + 1, read Tag[{l_number}] for previous Tag[{l_gtsIdPrev}] at word {l_wordNb}");
                                                                l_numberOfWarnings++;
                                                            }
                                                            else
                                                            {
                                                                if (l_numberOfErrors < NB_ERRORS_MAX_IN_FILE)
                                                                {
                                                                    l_fileResult.WriteLine($"Error {l_numberOfErrors}:GTS Header Tag is not equal to previous Header Tag + 1, read Tag[{l_number}] for previous Tag[{l_gtsIdPrev}] at word {l_wordNb}");
                                                                }
                                                                l_numberOfErrors++;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            l_startTimeWC = true;
                                                        }
                                                    }
                                                }
                                                // The ContinuousIncGts exemption lasts until the
                                                // next GTS header, whether or not that header showed
                                                // a gap.
                                                l_currentGtsTimeWC = false;

                                                l_gtsHeader = true;
                                                l_gtsIdPrev = l_number;
                                        }
                                        break;

                                    case (byte)WordId.GTSTrailer1:
                                        if((l_checkFlags & GtsAndGateCheckFlags.Gts) == GtsAndGateCheckFlags.Gts)
                                        {
                                            // Compare Previuos GTS Tag
                                            l_number = l_data & 0xFFFFFFF;
                                            // The first trailer must repeat the header's tag,
                                            // unless the ContinuousIncGts exemption is still
                                            // active.
                                            if (l_number != l_gtsIdPrev)
                                            {
                                                if(!l_currentGtsTimeWC)
                                                {
                                                    if((l_wordNb < 100)|(l_wordNb > l_stopTime))
                                                    {
                                                        l_fileResult.WriteLine($"Info {l_numberOfWarnings}:GTS Trailer Tag differs from Header Tag[{l_gtsIdPrev}], read Tag[{l_number}] at word read {l_wordNb}");
                                                        l_numberOfWarnings++;
                                                    }
                                                    else
                                                    {
                                                        if (l_numberOfErrors < NB_ERRORS_MAX_IN_FILE)
                                                        {
                                                            l_fileResult.WriteLine($"Error {l_numberOfErrors}:GTS Trailer Tag differs from Header Tag[{l_gtsIdPrev}], read Tag[{l_number}] at word read {l_wordNb}");
                                                        }
                                                        l_numberOfErrors++;
                                                    }
                                                }
                                            }
                                            // Closes the GTS bracket and requires a second GTS
                                            // trailer as the very next word.
                                            l_gtsHeader = false;
                                            l_dataError = true;
                                            l_dataExpected = WordId.GTSTrailer2;
                                        }
                                        break;

                                    case (byte)WordId.GTSTrailer2:
                                        // Second-trailer times are checked only with the GtsTime
                                        // flag. Without it no expectation is set after this word.
                                        if((l_checkFlags & GtsAndGateCheckFlags.GtsTime) == GtsAndGateCheckFlags.GtsTime)
                                        {
                                            // The GTS time is the low 20 bits, as in the CSV
                                            // decoding.
                                            l_number = l_data & 0xFFFFF;
                                            if(l_firstGtsTimeWC)
                                            {
                                                // Waiver for excepted skipped times
                                                bool l_waiver = false;

                                                // An exact (current, previous) pair from the waiver
                                                // table exempts this step from the sequence check.
                                                if (l_config.m_gtsTimeWaiver != null)
                                                {
                                                    for (int i = 0; i < l_config.m_gtsTimeWaiver.GetLength(0); i++)
                                                    {
                                                        if ((l_number == l_config.m_gtsTimeWaiver[i, 0])&(l_timePrev == l_config.m_gtsTimeWaiver[i, 1]))
                                                        {
                                                            l_waiver = true;
                                                            break;
                                                        }
                                                    }
                                                }

                                                // Accepted when the time is previous + 1. Right
                                                // after a gate header (previous = -1), both 0 and 1
                                                // are accepted, because -1 + 1 = 0 and -1 + 2 = 1.
                                                if (!((l_number == (l_timePrev + 1))|(((l_number == (l_timePrev + 2)) & (l_timePrev == -1)))| l_waiver))
                                                {
                                                    if((l_wordNb < 100)|(l_wordNb > l_stopTime))
                                                    {
                                                        l_fileResult.WriteLine($"Info {l_numberOfWarnings}:GTS time [{l_number}] differs from previous time [{l_timePrev}]+1, read Tag[{l_gtsIdPrev}] at word read {l_wordNb}");
                                                        l_numberOfWarnings++;
                                                    }
                                                    else if(l_timePrev == -1)
                                                    {
                                                        if(l_numberOfWarnings < NB_ERRORS_MAX_IN_FILE)
                                                        {
                                                            l_fileResult.WriteLine($"Warning {l_numberOfWarnings}:GTS time [{l_number}] differs from previous time [{l_timePrev}]+1, read Tag[{l_gtsIdPrev}] at word read {l_wordNb}");
                                                        }
                                                        l_numberOfWarnings++;
                                                        l_number = 0;
                                                    }
                                                    else
                                                    {
                                                        if (l_numberOfErrors < NB_ERRORS_MAX_IN_FILE)
                                                        {
                                                            l_fileResult.WriteLine($"Error {l_numberOfErrors}:GTS time [{l_number}] differs from previous time [{l_timePrev}]+1, read Tag[{l_gtsIdPrev}] at word read {l_wordNb}" );
                                                        }
                                                        l_numberOfErrors++;
                                                    }
                                                }
                                            }
                                            // The time is recorded even when it was wrong, so one
                                            // skipped time gives a single report instead of one
                                            // for every later word.
                                            l_firstGtsTimeWC = true;
                                            l_timePrev = (Int32)l_number;
                                            l_dataError = true;
                                            // Requires a GTS header as the very next word.
                                            l_dataExpected = WordId.GTSHeader;
                                        }
                                        break;

                                    case (byte)WordId.GateTrailer:
                                        // A gate trailer with no open header, or with the Gate
                                        // check off, is ignored and sets no expectation.
                                        if(((l_checkFlags & GtsAndGateCheckFlags.Gate) == GtsAndGateCheckFlags.Gate) & l_gateHeader)
                                        {
                                            // Compare Previuos Gate Tag
                                            l_number = (l_data & 0xFFFF);
                                            // The first trailer compared only sets the byte to
                                            // 0x2; later trailers must carry the header's number.
                                            if ((l_gateIdFlags & 0x2) == 0x2)
                                            {
                                                if (l_number != l_gateIdPrev)
                                                {
                                                    if((l_wordNb < 100)|(l_wordNb > l_stopTime))
                                                    {
                                                        l_fileResult.WriteLine($"Info {l_numberOfWarnings}:Gate Trailer Number differs from Header Number[{l_gateIdPrev}], read Number[{l_number}] at word read {l_wordNb}");
                                                        l_numberOfWarnings++;
                                                    }
                                                    else
                                                    {
                                                        if (l_numberOfErrors < NB_ERRORS_MAX_IN_FILE)
                                                        {
                                                            l_fileResult.WriteLine($"Error {l_numberOfErrors}:Gate Trailer Number differs from Header Number[{l_gateIdPrev}], read Number[{l_number}] at word read {l_wordNb}");
                                                        }
                                                        l_numberOfErrors++;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                l_gateIdFlags = 0x2;
                                            }
                                            // Closes the gate bracket and requires a GateTime word
                                            // next.
                                            l_gateHeader = false;
                                            l_dataError = true;
                                            l_dataExpected = WordId.GateTime;
                                        }
                                        break;

                                    case (byte)WordId.Special:
                                        // Special words are handled even when every check flag is
                                        // off. Reset codes restart the expected sequence at 1, and
                                        // other codes are read as error bits.
                                        UInt32 l_word = l_data & 0xFFFFF;
                                        switch(l_word)
                                        {
                                            case 0x20000: // GTS Tag Reset
                                                l_gtsIdPrev = 0;
                                                break;
                                            case 0x40000: // Gate Number Reset
                                                l_gateIdPrev = 0;
                                                break;
                                            case 0x60000: // Both
                                                l_gtsIdPrev = 0;
                                                l_gateIdPrev = 0;
                                                break;
                                            default:
                                                // Any value with a non-zero low 16 bits counts as
                                                // one error. Each of the six lowest bits that is set
                                                // writes its own line under the same error number,
                                                // so 0x00005 writes the EXT CLK and GTS LOST lines
                                                // and adds 1.
                                                if ((l_word & 0xFFFF) > 0)
                                                {
                                                    if(l_numberOfErrors < NB_ERRORS_MAX_IN_FILE)
                                                    {
                                                        if ((l_word & 0x1) > 0) { l_fileResult.WriteLine($"Error {l_numberOfErrors}:EXT CLK ERROR detected at word read {l_wordNb}"); } // Bit 0 : Ext Clk
                                                        if ((l_word & 0x2) > 0) { l_fileResult.WriteLine($"Error {l_numberOfErrors}:SYNC DECODER ERROR detected at word read {l_wordNb}"); } // Bit 1 : Sync Decoder
                                                        if ((l_word & 0x4) > 0) { l_fileResult.WriteLine($"Error {l_numberOfErrors}:GTS LOST detected at word read {l_wordNb}"); } // Bit 2 : GTS Lost
                                                        if ((l_word & 0x8) > 0) { l_fileResult.WriteLine($"Error {l_numberOfErrors}:L2 FIFO FULL detected at word read {l_wordNb}"); } // Bit 3 : L2 FIFO
                                                        if ((l_word & 0x10) > 0) { l_fileResult.WriteLine($"Error {l_numberOfErrors}:L1 FIFO FULL detected at word read {l_wordNb}"); }// Bit 4 : L1 FIFO
                                                        if ((l_word & 0x20) > 0) { l_fileResult.WriteLine($"Error {l_numberOfErrors}:L0 FIFO FULL detected at word read {l_wordNb}"); } // Bit 5 : L0 FIFO
                                                    }
                                                    l_numberOfErrors++;
                                                }
                                                break;
                                        }
                                        break;

                                    // Gate time, hit time and hit amplitude words need no check
                                    // here, although a pending expectation is still tested against
                                    // them above.
                                    case (byte)WordId.GateTime:
                                        // No check, time is given at packet level
                                        break;

                                    case (byte)WordId.HitTime:
                                       break;

                                    case (byte)WordId.HitAmplitude:
                                        break;

                                    default: // dummy line (should not happen)
                                        break;
                                }
                            }
                            catch (Exception l_exception)
                            {
                                // Any exception stops the check. End of file is normal, while
                                // other failures record a message that is kept in the final
                                // callback text.
                                l_continue = false;
                                if (!(l_exception is EndOfStreamException))
                                {
                                    l_error = "IO access during read or write file: " + l_exception.Message + ".";
                                }
                            }
                        }

                        // The summary is written only if something was found. A clean run leaves
                        // the report empty and deletes it below.
                        if ((l_numberOfErrors >0)|(l_numberOfWarnings > 0))
                        {
                            // Tells the reader that the detailed lines stop at
                            // NB_ERRORS_MAX_IN_FILE while the total goes on.
                            if(l_numberOfErrors >= NB_ERRORS_MAX_IN_FILE)
                            {
                                l_fileResult.WriteLine($"{l_numberOfErrors} errors detected, stopped writing details at {NB_ERRORS_MAX_IN_FILE} errors");
                            }
                            // Lists every waiver pair so the report shows which transitions were
                            // exempt from the time check.
                            if (l_config.m_gtsTimeWaiver != null)
                            {
                                l_fileResult.WriteLine("");
                                l_fileResult.WriteLine($"GTS Time Waivers (skipped):");
                                for (int i = 0; i < l_config.m_gtsTimeWaiver.GetLength(0); i++)
                                {
                                    l_fileResult.WriteLine($"Current Time = {l_config.m_gtsTimeWaiver[i,0]} for Previous Time = {l_config.m_gtsTimeWaiver[i,1]}");

                                }
                            }
                            l_fileResult.WriteLine("");
                            l_fileResult.WriteLine($"{l_numberOfErrors} error(s)");
                            l_fileResult.WriteLine($"{l_numberOfWarnings} warning(s)");
                            // Compares the words actually read with the expected total, so a read
                            // that ended early stands out.
                            l_fileResult.WriteLine($"{l_wordNb}/{l_nbWords} words read");

                        }
                        l_fileResult.Close();
                        // A run with no errors and no warnings leaves no report file behind.
                        if((l_numberOfErrors == 0)&(l_numberOfWarnings == 0))
                        {
                            File.Delete(l_fileRes);
                        }
                    }
                }
                catch
                {
                    // Reached when the report cannot be created or written. It replaces any
                    // message already set.
                    l_error = "IO access during write file.";
                }
                l_reader.Close();
                // Appended to l_error, so an earlier IO message and the summary appear together in
                // one string.
                if(l_numberOfErrors > 0)
                {
                    l_error += $"{l_numberOfErrors} error(s) and {l_numberOfWarnings} warning(s) found when checking GTS/Gate coherency, reported in '{Path.GetFileName(l_fileErr)}-GtsGateErr.txt' file.";
                }
                else if (l_numberOfWarnings > 0)
                {
                    l_error += $"{l_numberOfWarnings} start/end warning(s) found when checking GTS/Gate coherency, reported in '{Path.GetFileName(l_fileErr)}-GtsGateErr.txt' file.";
                }
            }
            else
            {
                l_error = "Input file doesn't exist anymore, impossible to convert.";
            }
            m_close?.Invoke();
            // The severity is Error when any error was counted, or when a message exists and no
            // warning was counted; otherwise it is Warning. A fully clean run therefore reports
            // Warning with an empty message, and 0 errors with 3 warnings reports Warning with the
            // start/end text.
            m_end(l_error, l_numberOfErrors > 0 || (l_error != "" && l_numberOfWarnings == 0) ? DaqProcess.Severity.Error : DaqProcess.Severity.Warning, "GTS and Gate Check");
            m_tProcess = null;
        }

        /// <summary>
        /// Start DAQ to Amplitude process.
        /// </summary>
        /// <param name="x_daqFileIn">Data binary file input.</param>
        /// <param name="x_csvFileOut">CSV file to be generated.</param>
        /// <param name="x_end">User action to be executed when process is finished.</param>
        /// <param name="x_amplitude">Amplitude Id to be selected.</param>
        /// <param name="x_selectedChannels">Selected Channels.</param>
        /// <param name="x_nbWordToRead">Number of words to* read, 0 means all.</param>
        /// <param name="x_asynchronous">Use it to put true for asynchronous mode.</param>
        public void startDaqToAmplitudeHisto(string x_daqFileIn, string x_csvFileOut, Action<string, DaqProcess.Severity, string> x_end, DaqProcess.AmplitudeId x_amplitude, ChannelsSelection x_selectedChannels, UInt64 x_nbWordToRead = 0, bool x_asynchronous = false)
        {
            if (m_tProcess != null)
            {
                throw new Exception("An asynchronous conversion is already going on");
            }
            m_nbWordToRead = x_nbWordToRead;
            m_end = x_end;
            AmplitudeIdSelected = x_amplitude;
            EdgeTypeSelected = EdgeType.None;

            FilenameIn = x_daqFileIn;
            FilenameOut = x_csvFileOut;

            // Throws when either selection array has NbChannels entries or more. With 32 channels,
            // a selection of 31 is accepted and 32 throws.
            if (x_selectedChannels.Channels.Length >= NbChannels || x_selectedChannels.ChannelsEn.Length >= NbChannels)
            {
                throw new Exception("Selected channels number is greater than max allowed channels (" + NbChannels + ")");
            }
            // Kept for the CSV writer and writeErrors, which use MultiChannel and Channels[0] to
            // choose the output layout.
            SelectedChannels = x_selectedChannels;

            // Nothing should be done in case of data only

            if ((m_write == null || m_writer != null) && !DataOnly)
            {
                // The writer is opened under the same rule as the CSV conversion, but only when
                // DataOnly is off. With DataOnly on, no file is created and the process fills
                // HistogramData only.
                m_write = write;
                m_writer = File.CreateText(x_csvFileOut);
            }
            // With DataOnly on, an unset close action stays null, and the process skips it through
            // the null-conditional call.
            if (m_close == null && !DataOnly)
            {
                m_close = close;
            }
            if (x_asynchronous)
            {
                m_tProcess = new Thread(processAmplitudeHisto);
                m_tProcess.Name = "ThreadProcessAmplHisto";
                m_tProcess.IsBackground = true;
                // The highest thread priority is used only for the two amplitude runs; the time
                // histogram thread keeps the default.
                m_tProcess.Priority = ThreadPriority.Highest;
                m_tProcess.Start();
            }
            else
            {
                // A synchronous run fills HistogramData and writes the CSV before returning.
                processAmplitudeHisto();
            }
        }

        /// <summary>
        /// Start DAQ to Amplitude process.
        /// </summary>
        /// <param name="x_daqFileIn">Data binary file input.</param>
        /// <param name="x_csvFileOut">CSV file to be generated.</param>
        /// <param name="x_end">User action to be executed when process is finished.</param>
        /// <param name="x_amplitude">Amplitude Id to be selected.</param>
        /// <param name="x_nbWordToRead">Number of words to* read, 0 means all.</param>
        /// <param name="x_asynchronous">Use it to put true for asynchronous mode.</param>
        public void startDaqToAmplitude(string x_daqFileIn, string x_csvFileOut, Action<string, DaqProcess.Severity, string> x_end, DaqProcess.AmplitudeId x_amplitude, ChannelsSelection x_selectedChannels, UInt64 x_nbWordToRead = 0, bool x_asynchronous = false)
        {
            if (m_tProcess != null)
            {
                throw new Exception("An asynchronous conversion is already going on");
            }
            m_nbWordToRead = x_nbWordToRead;
            m_end = x_end;
            AmplitudeIdSelected = x_amplitude;
            EdgeTypeSelected = EdgeType.None;

            FilenameIn = x_daqFileIn;
            FilenameOut = x_csvFileOut;

            // Same selection limit as the histogram version. With DataOnly on, the selection is
            // still validated but is never used to write anything.
            if (x_selectedChannels.Channels.Length >= NbChannels || x_selectedChannels.ChannelsEn.Length >= NbChannels)
            {
                throw new Exception("Selected channels number is greater than max allowed channels (" + NbChannels + ")");
            }
            SelectedChannels = x_selectedChannels;

            // Nothing should be done in case of data only

            if ((m_write == null || m_writer != null) && !DataOnly)
            {
                m_write = write;
                m_writer = File.CreateText(x_csvFileOut);
            }
            if (m_close == null && !DataOnly)
            {
                m_close = close;
            }
            if (x_asynchronous)
            {
                // processAmplitude fills PlotData, so this succeeds only on an object built with
                // x_stdPlot true; otherwise the run ends with "Plot Data is null".
                m_tProcess = new Thread(processAmplitude);
                m_tProcess.Name = "ThreadProcessAmpl";
                m_tProcess.IsBackground = true;
                m_tProcess.Priority = ThreadPriority.Highest;
                m_tProcess.Start();
            }
            else
            {
                processAmplitude();
            }
        }

        /// <summary>
        /// Start DAQ to Time process.
        /// </summary>
        /// <param name="x_daqFileIn">Data binary file input.</param>
        /// <param name="x_csvFileOut">CSV file to be generated.</param>
        /// <param name="x_end">User action to be executed when process is finished.</param>
        /// <param name="x_type">Edge type to be selected.</param>
        /// <param name="x_nbWordToRead">Number of words to* read, 0 means all.</param>
        /// <param name="x_asynchronous">Use it to put true for asynchronous mode.</param>
        public void startDaqToTimeHisto(string x_daqFileIn, string x_csvFileOut, Action<string, DaqProcess.Severity, string> x_end, DaqProcess.EdgeType x_type, ChannelsSelection x_selectedChannels, UInt64 x_nbWordToRead = 0, bool x_asynchronous = false)
        {
            if (m_tProcess != null)
            {
                throw new Exception("An asynchronous conversion is already going on");
            }
            m_nbWordToRead = x_nbWordToRead;
            m_end = x_end;
            AmplitudeIdSelected = AmplitudeId.None;
            // RisingEdge or FallingEdge bins that edge's raw time; TimeDiff bins the
            // rising-to-falling pulse widths. The amplitude selection is reset to None.
            EdgeTypeSelected = x_type;

            FilenameIn = x_daqFileIn;
            FilenameOut = x_csvFileOut;

            // Same selection limit as the amplitude start methods.
            if (x_selectedChannels.Channels.Length >= NbChannels || x_selectedChannels.ChannelsEn.Length >= NbChannels)
            {
                throw new Exception("Selected channels number is greater than max allowed channels (" + NbChannels + ")");
            }
            SelectedChannels = x_selectedChannels;

            // Nothing should be done in case of data only
            if ((m_write == null || m_writer != null) && !DataOnly)
            {
                m_write = write;
                m_writer = File.CreateText(x_csvFileOut);
            }
            if (m_close == null && !DataOnly)
            {
                m_close = close;
            }
            if (x_asynchronous)
            {
                m_tProcess = new Thread(processTimeHisto);
                m_tProcess.Name = "ThreadProcessTimeHisto";
                m_tProcess.IsBackground = true;
                m_tProcess.Start();
            }
            else
            {
                // Runs inline. HistogramData is refilled from scratch at the start of
                // processTimeHisto.
                processTimeHisto();
            }
        }

        /// <summary>
        /// Main process function.
        /// </summary>
        private void processAmplitudeHisto()
        {
            string l_error = "";

            // On an object built for plots, the run ends at once with an Error callback and no
            // file is read.
            if(HistogramData == null)
            {
                m_close?.Invoke();
                m_end("Histogram Data is null", DaqProcess.Severity.Error, "DAQ to Amplitude Histogram");
                m_tProcess = null;
                return;
            }
            ProgressValue = 0.0;
            m_abort = false;
            if (File.Exists(FilenameIn))
            {
                BinaryReader l_reader = new BinaryReader(File.Open(FilenameIn, System.IO.FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                UInt64 l_nbWords = (UInt64)new FileInfo(FilenameIn).Length / 4;
                // The limit shortens only the progress denominator; the loop compares with
                // m_nbWordToRead directly.
                if ((m_nbWordToRead > 0) && (m_nbWordToRead < l_nbWords)) { l_nbWords = m_nbWordToRead; }
                // The first entry is a header row. writeErrors writes files only when the list
                // holds more than that one line.
                BinErrorDesc.Clear();
                BinErrorDesc.Add($"Word Index;Word Read");
                try
                {
                    UInt64 l_wordNb = 0;
                    bool l_continue = true;

                    // Reset Histogram
                    Array.Clear(HistogramData.NbBinEvents, 0, HistogramData.NbBinEvents.Length);
                    // Counts and error counters are zeroed for channels 0 to NbChannels - 1 before
                    // binning, so each run starts from an empty histogram.
                    for (int i = 0; i < NbChannels; i++)
                    {
                        Array.Clear(HistogramData.Data[i], 0, HistogramData.Data[i].Length);
                        Array.Clear(HistogramData.BinErrors[i], 0, HistogramData.BinErrors[i].Length);
                    }

                    while (l_continue && ((l_wordNb < m_nbWordToRead) || (m_nbWordToRead == 0)) && !m_abort)
                    {
                        ProgressValue = (double)l_wordNb / (double)l_nbWords;
                        try
                        {
                            UInt32 l_data = l_reader.ReadUInt32();
                            // A true result means the channel field was NbChannels or more. It is
                            // counted in the BinErrors row at index NbChannels, one past the last
                            // channel.
                            if (decodeAmplitudeHisto(l_data, AmplitudeIdSelected, HistogramData))
                            {
                                HistogramData.BinErrors[HistogramData.NbChannels][(int)BinErrorType.OUT_OF_RANGE_CHANNEL]++; // Channel error, one more channel
                                // NB_BIN_ERRORS_MAX (600) caps the description list, header
                                // included. The word index is zero-based here because l_wordNb is
                                // incremented after the word is decoded.
                                if (BinErrorDesc.Count < NB_BIN_ERRORS_MAX)
                                {
                                    BinErrorDesc.Add($"{l_wordNb};0x{l_data:X}");
                                }
                            }
                            l_wordNb++;
                        }
                        catch (Exception l_exception)
                        {
                            l_continue = false;
                            if (!(l_exception is EndOfStreamException))
                            {
                                l_error = "IO access during read or write file : " + l_exception.Message;
                            }
                        }
                    }

                    // CSV output comes only after the whole file is read; with DataOnly on, only
                    // the in-memory histogram is kept.
                    if (!DataOnly)
                    {
                        // Multi-channel output has one header field per channel showing its event
                        // count, then one row per bin index across every channel.
                        if (SelectedChannels.MultiChannel)
                        {
                            // Multi channel output
                            string l_multiLine = "Index" + m_csvSeparator;
                            for (int i = 0; i < NbChannels; i++)
                            {
                                l_multiLine += "CH" + i + "[NB=" + HistogramData.NbBinEvents[i] + "]" + m_csvSeparator;
                            }
                            m_write(l_multiLine);
                            for (int j = 0; j < HistogramData.NbBins; j++)
                            {
                                l_multiLine = j + m_csvSeparator;
                                for (int i = 0; i < NbChannels; i++)
                                {
                                    // Each bin is written as its count plus one, so an empty bin
                                    // prints 1 and a bin with 4 events prints 5.
                                    l_multiLine = l_multiLine + (HistogramData.Data[i][j] + 1) + m_csvSeparator;
                                }
                                m_write(l_multiLine);
                            }
                        }
                        else
                        {
                            // Mono channel output
                            m_write("Index" + m_csvSeparator + "CH" + SelectedChannels.Channels[0] + "[NB=" + HistogramData.NbBinEvents[SelectedChannels.Channels[0]] + "]");
                            // Mono-channel output writes the first selected channel only, with the
                            // same count-plus-one values.
                            for (int j = 0; j < HistogramData.NbBins; j++)
                            {
                                m_write(j + m_csvSeparator + (HistogramData.Data[SelectedChannels.Channels[0]][j] + 1));
                            }
                        }
                    }
                }
                catch
                {
                    // Covers failures outside the per-word catch, such as the CSV writes. The
                    // reader is closed here and closed again just after.
                    l_reader.Close();
                    l_error = "IO access during amplitude histogram CSV write file (file probably opened in other application";
                }
                l_reader.Close();
            }
            else
            {
                l_error = "Input file doesn't exist anymore, impossible to convert";
            }
            // As in the other process methods, the close action runs before the callback and the
            // guard is then cleared.
            m_close?.Invoke();
            m_end(l_error, l_error != "" ? Severity.Error : Severity.Info, "DAQ to Amplitude Histogram");
            m_tProcess = null;
        }

        /// <summary>
        /// Main process function.
        /// </summary>
        private void processAmplitude()
        {
            string l_error = "";

            // On an object built for histograms, the run ends at once with an Error callback.
            if (PlotData == null)
            {
                m_close?.Invoke();
                m_end("Plot Data is null", DaqProcess.Severity.Error, "DAQ to Amplitude");
                m_tProcess = null;
                return;
            }
            ProgressValue = 0.0;
            m_abort = false;

            if (File.Exists(FilenameIn))
            {
                BinaryReader l_reader = new BinaryReader(File.Open(FilenameIn, System.IO.FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                UInt64 l_nbWords = (UInt64)new FileInfo(FilenameIn).Length / 4;
                if ((m_nbWordToRead > 0) && (m_nbWordToRead < l_nbWords)) { l_nbWords = m_nbWordToRead; }
                try
                {
                    UInt64 l_wordNb = 0;
                    bool l_continue = true;

                    // Empties the plot buffers so each run refills every channel from position 0.
                    PlotData.clearData();

                    while (l_continue && ((l_wordNb < m_nbWordToRead) || (m_nbWordToRead == 0)) && !m_abort)
                    {
                        ProgressValue = (double)l_wordNb / (double)l_nbWords;
                        try
                        {
                            UInt32 l_data = l_reader.ReadUInt32();
                            // The loop stops as soon as every channel's buffer is full, even if
                            // the file still has words.
                            l_continue = decodeAmplitude(l_data, AmplitudeIdSelected, PlotData);

                            l_wordNb++;
                        }
                        catch (Exception l_exception)
                        {
                            l_continue = false;
                            if (!(l_exception is EndOfStreamException))
                            {
                                l_error = "IO access during read or write file : " + l_exception.Message;
                            }
                        }
                    }

                    if (!DataOnly)
                    {
                        if (SelectedChannels.MultiChannel)
                        {
                            // Multi channel output
                            string l_multiLine = "Index" + m_csvSeparator;
                            for (int i = 0; i < NbChannels; i++)
                            {
                                l_multiLine += "CH" + i + m_csvSeparator;
                            }
                            m_write(l_multiLine);
                            // Rows run up to the largest fill position among all channels. Each
                            // value is written as stored plus one.
                            for (ulong j = 0; j < PlotData.Index.Max(); j++)
                            {
                                l_multiLine = j + m_csvSeparator;
                                for (int i = 0; i < NbChannels; i++)
                                {
                                    l_multiLine = l_multiLine + (PlotData.Data[i][j] + 1) + m_csvSeparator;
                                }
                                m_write(l_multiLine);
                            }
                        }
                        else
                        {
                            // Mono channel output
                            m_write("Index" + m_csvSeparator + "CH" + SelectedChannels.Channels[0]);
                            // Mono output follows the same row count, taken from the fullest
                            // channel, not from the selected one.
                            for (ulong j = 0; j < PlotData.Index.Max(); j++)
                            {
                                m_write(j + m_csvSeparator + (PlotData.Data[SelectedChannels.Channels[0]][j] + 1));
                            }
                        }
                    }
                }
                catch
                {
                    l_reader.Close();
                    l_error = "IO access during amplitude CSV write file (file probably opened in other application";
                }
                l_reader.Close();
            }
            else
            {
                l_error = "Input file doesn't exist anymore, impossible to convert";
            }
            m_close?.Invoke();
            m_end(l_error, l_error != "" ? Severity.Error : Severity.Info, "DAQ to Amplitude");
            m_tProcess = null;
        }

        /// <summary>
        /// Time histogram process function.
        /// </summary>
        private void processTimeHisto()
        {
            string l_error = "";

            // Same null check as the amplitude histogram, since the time histogram also bins into
            // HistogramData.
            if (HistogramData == null)
            {
                m_close?.Invoke();
                m_end("Histogram Data is null", DaqProcess.Severity.Error, "DAQ to Time Histogram");
                m_tProcess = null;
                return;
            }
            ProgressValue = 0.0;
            m_abort = false;
            if (File.Exists(FilenameIn))
            {
                BinaryReader l_reader = new BinaryReader(File.Open(FilenameIn, System.IO.FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                UInt64 l_nbWords = (UInt64)new FileInfo(FilenameIn).Length / 4;
                if ((m_nbWordToRead > 0) && (m_nbWordToRead < l_nbWords)) { l_nbWords = m_nbWordToRead; }
                try
                {
                    UInt64 l_wordNb = 0;
                    bool l_continue = true;

                    // Reset Histogram
                    Array.Clear(HistogramData.NbBinEvents, 0, HistogramData.NbBinEvents.Length);
                    for (int i = 0; i < NbChannels; i++)
                    {
                        Array.Clear(HistogramData.Data[i], 0, HistogramData.Data[i].Length);
                        Array.Clear(HistogramData.BinErrors[i], 0, HistogramData.BinErrors[i].Length);
                    }

                    // Fields of the last rising edge (time, tag, hit) and of the falling edge
                    // being paired with it, used only in TimeDiff mode.
                    UInt16 l_csTimeCurrent = 0;
                    UInt16 l_csTimePrevious = 0;
                    byte l_csHitPrevious = 0;
                    byte l_csTagPrevious = 0;
                    byte l_csHitCurrent = 0;
                    byte l_csTagCurrent = 0;
                    // True after a rising edge while its falling edge is still awaited. A second
                    // rising edge in that state is a RISING_AFTER_RISING error; a falling edge
                    // while it is false is FALLING_AFTER_FALLING.
                    bool l_noFall = false;

                    // The description header is added only for TimeDiff. Single-edge runs leave
                    // the list empty, so writeErrors writes nothing for them.
                    BinErrorDesc.Clear();
                    if (EdgeTypeSelected == EdgeType.TimeDiff)
                    {
                        BinErrorDesc.Add("Description" + m_csvSeparator + "WordIndexInFile" + m_csvSeparator + "WordValue" + m_csvSeparator + "Channel" + m_csvSeparator + "EdgeType" + m_csvSeparator + "TagID" + m_csvSeparator + "HitID" + m_csvSeparator + "Time");
                    }
                    // Holds the two most recent edges as CSV fragments, which are written in front
                    // of each error line for context. Both start as "START".
                    string[] l_fillPreviousVal = { "Previous Val;START", "Previous Val;START" };

                    while (l_continue && ((l_wordNb < m_nbWordToRead) || (m_nbWordToRead == 0)) && !m_abort)
                    {
                        ProgressValue = (double)l_wordNb / (double)l_nbWords;
                        try
                        {
                            UInt32 l_data = l_reader.ReadUInt32();
                            l_wordNb++;

                            if (UFE_Protocol.Mask.getWordId(l_data) == (UInt32)WordId.HitTime)
                            {
                                UInt32 l_mask = 0x1;
                                // In single-edge mode, bit 14 is compared with the EdgeType value
                                // (0 rising, 1 falling). The 13-bit time is then used directly as
                                // the bin index.
                                if (EdgeTypeSelected != EdgeType.TimeDiff)
                                {
                                    // Only the requested edge is binned
                                    if ((((l_data) >> 14) & l_mask) == (UInt32)EdgeTypeSelected)
                                    {
                                        l_mask = 0xFF;
                                        byte l_csChannel = (byte)((l_data >> 20) & l_mask);

                                        l_mask = 0x1FFF;
                                        l_csTimeCurrent = (UInt16)(l_data & l_mask);
                                        HistogramData.Data[l_csChannel][l_csTimeCurrent]++;
                                        HistogramData.NbBinEvents[l_csChannel]++;
                                    }
                                }
                                else // Time difference
                                {
                                    // Use only rising edge if time difference is requested
                                    if ((((l_data) >> 14) & l_mask) == (UInt32)EdgeType.RisingEdge)
                                    {
                                        l_mask = 0xFF;
                                        byte l_csChannel = (byte)((l_data >> 20) & l_mask);

                                        l_mask = 0x1FFF;
                                        l_csTimeCurrent = (UInt16)(l_data & l_mask);

                                        l_mask = 0x3;
                                        l_csTagCurrent = (byte)((l_data >> 15) & l_mask);

                                        l_mask = 0x7;
                                        l_csHitCurrent = (byte)((l_data >> 17) & l_mask);

                                        if (!l_noFall)
                                        {
                                            l_noFall = true;
                                        }
                                        else
                                        {
                                            // A rising edge while another is still pending
                                            // replaces it; the earlier rising edge is never
                                            // paired.
                                            HistogramData.BinErrors[l_csChannel][(int)BinErrorType.RISING_AFTER_RISING]++;
                                            if (BinErrorDesc.Count < NB_BIN_ERRORS_MAX)
                                            {
                                                BinErrorDesc.Add($"Previous Val-2{l_fillPreviousVal[1]}");
                                                BinErrorDesc.Add($"Previous Val-1{l_fillPreviousVal[0]}");
                                                // Binning 
                                                BinErrorDesc.Add($"Rising After Rising{m_csvSeparator}{l_wordNb:D}{m_csvSeparator}0x{l_data:X}{m_csvSeparator}{l_csChannel}{m_csvSeparator}RISING{m_csvSeparator}{l_csTagCurrent}{m_csvSeparator}{l_csHitCurrent}{m_csvSeparator}{l_csTimeCurrent}");
                                            }
                                        }
                                        // Shifts the history so the two fragments are always the
                                        // last two edges handled.
                                        l_fillPreviousVal[1] = l_fillPreviousVal[0];
                                        l_fillPreviousVal[0] = $"{m_csvSeparator}{l_wordNb:D}{m_csvSeparator}0x{l_data:X}{m_csvSeparator}{l_csChannel}{m_csvSeparator}RISING{m_csvSeparator}{l_csTagCurrent}{m_csvSeparator}{l_csHitCurrent}{m_csvSeparator}{l_csTimeCurrent}";
                                    }
                                    else // Falling Edge detected
                                    {
                                        l_mask = 0xFF;
                                        byte l_csChannel = (byte)((l_data >> 20) & l_mask);

                                        // A falling edge is paired only while a rising edge is
                                        // pending.
                                        if (l_noFall)
                                        {
                                            l_mask = 0x1FFF;
                                            l_csTimePrevious = (UInt16)(l_data & l_mask);

                                            l_mask = 0x3;
                                            l_csTagPrevious = (byte)((l_data >> 15) & l_mask);

                                            l_mask = 0x7;
                                            l_csHitPrevious = (byte)((l_data >> 17) & l_mask);

                                            // Test order
                                            // Counter
                                            if (l_csTagPrevious == ((l_csTagCurrent + 1) & 0x3))
                                            {
                                                // The hit ids of both edges must match to be paired;
                                                // otherwise the pair counts as WRONG_HIT_ID and
                                                // nothing is binned.
                                                if (l_csHitPrevious == l_csHitCurrent)
                                                {
                                                    int l_csTimeElapsed = l_csTimePrevious + TimeGtsOverflowPeriod - l_csTimeCurrent;
                                                    // Widths below 0 or at or beyond NbBins are counted
                                                    // as OUT_OF_RANGE_BINING_INDEX instead of being
                                                    // binned.
                                                    if ((l_csTimeElapsed >= 0) && ((l_csTimeElapsed < HistogramData.NbBins)))
                                                    {
                                                        HistogramData.Data[l_csChannel][l_csTimeElapsed]++;
                                                        HistogramData.NbBinEvents[l_csChannel]+= 1;
                                                    }
                                                    else
                                                    {
                                                        HistogramData.BinErrors[l_csChannel][(int)BinErrorType.OUT_OF_RANGE_BINING_INDEX] += 1;
                                                        if (BinErrorDesc.Count < NB_BIN_ERRORS_MAX)
                                                        {
                                                            BinErrorDesc.Add($"Previous Val-2{l_fillPreviousVal[1]}");
                                                            BinErrorDesc.Add($"Previous Val-1{l_fillPreviousVal[0]}");
                                                            // Binning Range  
                                                            BinErrorDesc.Add($"Bin error{m_csvSeparator}{l_wordNb:D}{m_csvSeparator}0x{l_data:X}{m_csvSeparator}{l_csChannel}{m_csvSeparator}FALLING{m_csvSeparator}{l_csTagPrevious}{m_csvSeparator}{l_csHitPrevious}{m_csvSeparator}{l_csTimePrevious}");
                                                        }
                                                    }

                                                }
                                                else
                                                {
                                                    HistogramData.BinErrors[l_csChannel][(int)BinErrorType.WRONG_HIT_ID] += 1;
                                                    if (BinErrorDesc.Count < NB_BIN_ERRORS_MAX)
                                                    {
                                                        BinErrorDesc.Add($"Previous Val-2{l_fillPreviousVal[1]}");
                                                        BinErrorDesc.Add($"Previous Val-1{l_fillPreviousVal[0]}");
                                                        BinErrorDesc.Add($"Hit ID error{m_csvSeparator}{l_wordNb:D}{m_csvSeparator}0x{l_data:X}{m_csvSeparator}{l_csChannel}{m_csvSeparator}FALLING{m_csvSeparator}{l_csTagPrevious}{m_csvSeparator}{l_csHitPrevious}{m_csvSeparator}{l_csTimePrevious}");
                                                    }
                                                }
                                            }
                                            else if (l_csTagPrevious == l_csTagCurrent)
                                            {
                                                // Same tag, so the width is a plain difference. For
                                                // example, rising at 100 and falling at 340 gives
                                                // 240.
                                                if (l_csHitPrevious == l_csHitCurrent)
                                                {
                                                    int l_csTimeDiff = l_csTimePrevious - l_csTimeCurrent;
                                                    // The bound tested is the falling time itself. When
                                                    // the difference is non-negative it is no larger
                                                    // than that time, so it is in range as well.
                                                    if ((l_csTimeDiff >= 0) && ((l_csTimePrevious < HistogramData.NbBins)))
                                                    {
                                                        HistogramData.Data[l_csChannel][l_csTimeDiff]++;
                                                        HistogramData.NbBinEvents[l_csChannel] += 1;
                                                    }
                                                    else
                                                    {
                                                        HistogramData.BinErrors[l_csChannel][(int)BinErrorType.OUT_OF_RANGE_BINING_INDEX] += 1;
                                                        if (BinErrorDesc.Count < NB_BIN_ERRORS_MAX)
                                                        {
                                                            BinErrorDesc.Add($"Previous Val-2{l_fillPreviousVal[1]}");
                                                            BinErrorDesc.Add($"Previous Val-1{l_fillPreviousVal[0]}");
                                                            // Binning Range
                                                            BinErrorDesc.Add($"Bin error{m_csvSeparator}{l_wordNb:D}{m_csvSeparator}0x{l_data:X}{m_csvSeparator}{l_csChannel}{m_csvSeparator}FALLING{m_csvSeparator}{l_csTagPrevious}{m_csvSeparator}{l_csHitPrevious}{m_csvSeparator}{l_csTimePrevious}");
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    HistogramData.BinErrors[l_csChannel][(int)BinErrorType.WRONG_HIT_ID] += 1;
                                                    if (BinErrorDesc.Count < NB_BIN_ERRORS_MAX)
                                                    {
                                                        BinErrorDesc.Add($"Previous Val-2{l_fillPreviousVal[1]}");
                                                        BinErrorDesc.Add($"Previous Val-1{l_fillPreviousVal[0]}");
                                                        BinErrorDesc.Add($"Hit ID error{m_csvSeparator}{l_wordNb:D}{m_csvSeparator}0x{l_data:X}{m_csvSeparator}{l_csChannel}{m_csvSeparator}FALLING{m_csvSeparator}{l_csTagPrevious}{m_csvSeparator}{l_csHitPrevious}{m_csvSeparator}{l_csTimePrevious}");
                                                    }
                                                }
                                            }
                                            else // Wrong Tag ID
                                            {
                                                HistogramData.BinErrors[l_csChannel][(int)BinErrorType.WRONG_TAG_ID]++;
                                                if (BinErrorDesc.Count < NB_BIN_ERRORS_MAX)
                                                {
                                                    BinErrorDesc.Add($"Previous Val-2{l_fillPreviousVal[1]}");
                                                    BinErrorDesc.Add($"Previous Val-1{l_fillPreviousVal[0]}");
                                                    BinErrorDesc.Add($"Tag ID error{m_csvSeparator}{l_wordNb:D}{m_csvSeparator}0x{l_data:X}{m_csvSeparator}{l_csChannel}{m_csvSeparator}FALLING{m_csvSeparator}{l_csTagPrevious}{m_csvSeparator}{l_csHitPrevious}{m_csvSeparator}{l_csTimePrevious}");
                                                }
                                            }
                                            // The pending rising edge is used up by this falling
                                            // edge, whether it was binned or counted as an error.
                                            l_noFall = false;
                                        }
                                        else // Falling after falling
                                        {
                                            // No rising edge is pending. The description reuses
                                            // the tag and hit id of the last rising edge.
                                            HistogramData.BinErrors[l_csChannel][(int)BinErrorType.FALLING_AFTER_FALLING]++;
                                            if (BinErrorDesc.Count < NB_BIN_ERRORS_MAX)
                                            {
                                                BinErrorDesc.Add($"Previous Val-2{l_fillPreviousVal[1]}");
                                                BinErrorDesc.Add($"Previous Val-1{l_fillPreviousVal[0]}");
                                                BinErrorDesc.Add($"Falling After falling{m_csvSeparator}{l_wordNb:D}{m_csvSeparator}0x{l_data:X}{m_csvSeparator}{l_csChannel}{m_csvSeparator}FALLING{m_csvSeparator}{l_csTagCurrent}{m_csvSeparator}{l_csHitCurrent}{m_csvSeparator}{l_csTimePrevious}");
                                            }
                                        }
                                        l_fillPreviousVal[1] = l_fillPreviousVal[0];
                                        l_fillPreviousVal[0] = $"{m_csvSeparator}{l_wordNb:D}{m_csvSeparator}0x{l_data:X}{m_csvSeparator}{l_csChannel}{m_csvSeparator}FALLING{m_csvSeparator}{l_csTagPrevious}{m_csvSeparator}{l_csHitPrevious}{m_csvSeparator}{l_csTimePrevious}";
                                    }
                                }
                            }
                        }
                        catch (Exception l_exception)
                        {
                            l_continue = false;
                            if (!(l_exception is EndOfStreamException))
                            {
                                // An index error, for example a time or width used as a bin index
                                // past the array, stops the run and reports the stack trace
                                // instead of a message.
                                if(l_exception is IndexOutOfRangeException)
                                {
                                    l_error = $"Binning index out of range during conversion : {l_exception.StackTrace}";
                                }
                                else
                                {
                                    l_error = "IO access during read or write file : " + l_exception.Message;
                                }
                            }
                        }
                    }
                    // Writes the same CSV layout as the amplitude histogram, with each bin printed
                    // as its count plus one.
                    if (!DataOnly)
                    {
                        if (SelectedChannels.MultiChannel)
                        {
                            // Multi channel output
                            string l_multiLine = "Index" + m_csvSeparator;
                            for (int i = 0; i < NbChannels; i++)
                            {
                                l_multiLine += "CH" + i + "[NB=" + HistogramData.NbBinEvents[i] + "]" + m_csvSeparator;
                            }
                            m_write(l_multiLine);
                            for (int j = 0; j < HistogramData.NbBins; j++)
                            {
                                l_multiLine = j + m_csvSeparator;
                                for (int i = 0; i < NbChannels; i++)
                                {
                                    l_multiLine = l_multiLine + (HistogramData.Data[i][j] + 1) + m_csvSeparator;
                                }
                                m_write(l_multiLine);
                            }
                        }
                        else
                        {
                            // Mono channel output
                            m_write("Index" + m_csvSeparator + "CH" + SelectedChannels.Channels[0] + "[NB=" + HistogramData.NbBinEvents[SelectedChannels.Channels[0]] + "]");
                            for (int j = 0; j < HistogramData.NbBins; j++)
                            {
                                m_write(j + m_csvSeparator + (HistogramData.Data[SelectedChannels.Channels[0]][j] + 1));
                            }
                        }
                    }
                }
                catch
                {
                    l_reader.Close();
                    l_error = "IO access during Time histogram CSV write file (file probably opened in other application";
                }
                l_reader.Close();
            }
            else
            {
                l_error = "Input file doesn't exist anymore, impossible to convert";
            }
            m_close?.Invoke();
            m_end(l_error, l_error != "" ? Severity.Error : Severity.Info, "DAQ to Time Histogram");
            m_tProcess = null;
        }


        /// <summary>
        /// Write the binning error description and error count files.
        /// </summary>
        /// <param name="x_errorDetected"></param>
        /// <returns>Null if no error</returns>
        public String writeErrors(out bool x_errorDetected)
        {
            // Returns null on success or when there is nothing to write. x_errorDetected becomes
            // true once the description file has been written.
            string textError = null;
            StreamWriter l_writer = null;

            x_errorDetected = false;
            try
            {
                // More than one entry means at least one error line besides the header.
                // Single-edge time runs, which add no header, never write these files.
                if(BinErrorDesc.Count > 1)
                {
                    // For an output named "out.csv", this writes "out.ErrorDesc.csv", with one
                    // line per stored description.
                    l_writer = File.CreateText(Path.ChangeExtension(FilenameOut, ".ErrorDesc") + ".csv");
                    for (int i=0; i< BinErrorDesc.Count; i++)
                    {
                        l_writer.WriteLine(BinErrorDesc[i]);
                    }
                    x_errorDetected = true;
                    l_writer.Close();

                    // The second file, "out.ErrorBin.csv" for the same name, holds the counts per
                    // error type and channel.
                    l_writer = File.CreateText(Path.ChangeExtension(FilenameOut, ".ErrorBin") + ".csv");
                    string l_multiLine = "Error Type" + m_csvSeparator;
                    if (SelectedChannels.MultiChannel)
                    {
                        for (int i = 0; i < NbChannels; i++)
                        {
                            l_multiLine += "CH" + i + m_csvSeparator;
                        }
                        l_writer.WriteLine(l_multiLine);
                        // One row per error type, using channel 0's array length. Each row has one
                        // value per row of BinErrors, taken in order.
                        for (int j = 0; j < HistogramData.BinErrors[0].Length; j++)
                        {
                            BinErrorType l_error = (BinErrorType)j;
                            l_multiLine = l_error.ToString();
                            for (int i = 0; i < HistogramData.BinErrors.Length; i++)
                            {
                                l_multiLine = l_multiLine + m_csvSeparator + HistogramData.BinErrors[i][j];
                            }
                            l_writer.WriteLine(l_multiLine);
                        }
                    }
                    else
                    {
                        // Mono output lists the counts of the first selected channel only, one
                        // type per row.
                        l_multiLine += "CH" + SelectedChannels.Channels[0];
                        l_writer.WriteLine(l_multiLine);
                        for (int j = 0; j < HistogramData.BinErrors[SelectedChannels.Channels[0]].Length; j++)
                        {
                            BinErrorType l_error = (BinErrorType)j;
                            l_multiLine = l_error.ToString() + m_csvSeparator + HistogramData.BinErrors[SelectedChannels.Channels[0]][j];
                            l_writer.WriteLine(l_multiLine);
                        }
                    }
                    l_writer.Close();
                }
            }
            catch
            {
                textError = "IO access during write on Error files (file probably opened in other application)";
                // Tries to release the file, and ignores any failure from that attempt so the
                // caller still gets the message.
                try { l_writer?.Close(); } catch { }
            }
            return textError;
        }

        /// <summary>
        /// Edge type selection
        /// </summary>
        public enum EdgeType
        {
            /// <summary>
            /// RisingEdge and FallingEdge equal the bit-14 edge values tested in processTimeHisto.
            /// TimeDiff switches it to pulse-width mode, and None marks runs that do not use edges.
            /// </summary>
            RisingEdge = 0,
            FallingEdge = 1,
            TimeDiff = 2,
            None = 3
        }

        /// <summary>
        /// Amplitude Id selection
        /// </summary>
        public enum AmplitudeId
        {
            /// <summary>
            /// CompareHG and CompareLG equal the 3-bit id in bits 12–14 of amplitude words.
            /// Housekeeping makes decodeAmplitude read housekeeping words instead, and None matches
            /// nothing.
            /// </summary>
            CompareHG = 2,
            CompareLG = 3,
            Housekeeping = 8,
            None = 9
        }

        /// <summary>
        /// Warning Severity
        /// </summary>
        public enum Severity
        {
            /// <summary>
            /// Passed to the m_end callback. The process methods use only Info, Warning and Error.
            /// </summary>
            Info,
            Warning,
            Error,
            CriticalError
        }

    }
}
