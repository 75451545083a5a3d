/*
 * Runs the Data Processing jobs of LibDaqTools and DaqProcess on small DAQ files and checks the
 * files and messages they produce. Each test gets its own temporary folder and resets the tools'
 * statics, because LibDaqTools keeps its answer callback, separator, abort and finished event as
 * static members. Every message the tools would show goes into m_shown through App.Answers. DAQ
 * files are written word by word with Daq and are often held open with Held while a job reads
 * them. Outputs are read back by their derived names, and histogram files start with a header
 * line, so bin i sits on line i + 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DordeRa.LibScripting;
using DramedorFrontEnd.Tools;
using Xunit;

namespace GpioBoard.Tests
{
    /// <summary>
    /// The Data Processing jobs as the App menu and scripts call them: LibDaqTools over DaqProcess.
    /// </summary>
    public class DataTests
    {
        /// <summary>
        /// Every text shown to the user, in order; the tests compare it whole or by position.
        /// </summary>
        readonly List<string> m_shown = new List<string>();
        /// <summary>
        /// A fresh folder per test, since xUnit builds a new instance for each test.
        /// </summary>
        readonly string m_dir = Path.Combine(Path.GetTempPath(), "gpioboard-data-" + Guid.NewGuid().ToString("N"));

        public DataTests()
        {
            Directory.CreateDirectory(m_dir);
            App.ResetStatics();
            LibDaqTools.UserInput = App.Answers(m_shown);
            LibDaqTools.CsvSeparator = ";";
        }

        string Daq(string x_name, params uint[] x_words)
        {
            string l_file = Path.Combine(m_dir, x_name + ".daq");
            // BinaryWriter stores each word little-endian in four bytes, one after another.
            using (var l_writer = new BinaryWriter(File.Create(l_file)))
                foreach (var l_word in x_words)
                    l_writer.Write(l_word);
            return l_file;
        }

        /// <summary>
        /// The DAQ file as an acquisition holds it open while it lets readers in.
        /// </summary>
        static FileStream Held(string x_daq)
        {
            // FileShare.ReadWrite lets a job open the file while this stream still holds it with
            // write access.
            return new FileStream(x_daq, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
        }

        static AmplHistoPlot.ChannelsSelection Channel(int x_channel, bool x_all = false)
        {
            // A single enabled channel; x_all sets MultiChannel, which the TimeDiff test uses to
            // ask for all channels.
            return new AmplHistoPlot.ChannelsSelection { Channels = new[] { x_channel }, ChannelsEn = new[] { true }, MultiChannel = x_all };
        }

        [Fact]
        public void DaqToCsvWritesARowPerWord()
        {
            // Four words give a header plus one row each; fields a word type doesn't use are left
            // empty, and each row ends with its hex word.
            string l_daq = Daq("csv", 0x00100005, 0x2014C064, 0x30302064, 0xF0000024);
            using (Held(l_daq))
                LibDaqTools.DaqToCsv(l_daq);
            Assert.Equal(new[]
            {
                "WordId;BoardId;GateType;GateNumber;GateTime;TimeFromGTS;GTSTag;GTSTime;Channel;HitId;TagId;HitEdge;HitTime;AmplitudeId;Amplitude;HexWord;WordIndex;",
                "GateHeaderA;1;0;5;;;;;;;;;;;;0x100005;",
                "HitTime;;;;;;;;1;2;1;FallingEdge;100;;;0x2014C064;",
                "HitAmplitude;;;;;;;;3;0;0;;;CompareHG;100;0x30302064;",
                "Special / ERRORS = 0x0024;0;;;;;;;;;;;;;;0xF0000024;"
            }, File.ReadAllLines(Path.ChangeExtension(l_daq, ".csv")));
            Assert.Equal("DAQ to CSV: Processing completed without errors", m_shown.Single());
        }

        [Theory]
        [InlineData(UserInputResponse.Yes, 3)]
        [InlineData(UserInputResponse.No, 0)]
        public void WordLimitAsksFirst(UserInputResponse x_answer, int x_lines)
        {
            // A limit of 2 on a 4-word file triggers a question first: Yes converts two words
            // (header plus two rows, 3 lines), while No leaves no rows.
            LibDaqTools.UserInput = App.Answers(m_shown, x_answer);
            string l_daq = Daq("limit", 0x00100005, 0x00100006, 0x00100007, 0x00100008);
            LibDaqTools.DaqToCsv(l_daq, x_nbWordToRead: 2);
            Assert.StartsWith("DAQ to CSV conversion: The default number of words to read in the DAQ file is limited to 2", m_shown[0]);
            string l_csv = Path.ChangeExtension(l_daq, ".csv");
            Assert.Equal(x_lines, File.Exists(l_csv) ? File.ReadAllLines(l_csv).Length : 0);
        }

        [Fact]
        public void OnlyOneConversionAtATimeAndItsProgressAndCancel()
        {
            // 400,000 words keep the conversion running long enough to watch its progress and stop
            // it early.
            string l_daq = Daq("big", Enumerable.Range(0, 400000).Select(x_i => 0x30302000u | (uint)(x_i & 0xFFF)).ToArray());
            var l_finished = new ManualResetEventSlim();
            Action<string> l_onFinished = x_message => l_finished.Set();
            LibDaqTools.ConversionFinished += l_onFinished;
            try
            {
                // Both calls start an asynchronous conversion; the second is refused while the
                // first runs, and that refusal is the first message shown.
                LibDaqTools.DaqToCsv(l_daq, true);
                LibDaqTools.DaqToCsv(l_daq, true);
                Assert.True(SpinWait.SpinUntil(() => LibScripting.ProgressValue > 0, 20000));
                // Aborting an unrelated DaqProcess must not stop this conversion, so progress is
                // checked to keep rising afterwards.
                new DaqProcess(LibDaqTools.NB_CHANNELS, false).Abort();
                double l_progress = LibScripting.ProgressValue;
                Assert.True(SpinWait.SpinUntil(() => LibScripting.ProgressValue > l_progress, 20000), "another process's Abort stopped this one");
                // LibDaqTools.Abort stops the running conversion, which then raises
                // ConversionFinished.
                LibDaqTools.Abort();
                Assert.True(l_finished.Wait(20000));
                Assert.Equal("DAQ processing error: There can be only one CSV conversion at a time", m_shown[0]);
                // A full run gives 400,001 lines (header plus one per word), so fewer shows it
                // stopped early.
                Assert.True(File.ReadAllLines(Path.ChangeExtension(l_daq, ".csv")).Length < 400001);
            }
            finally
            {
                // The handler is removed because the event is static and would outlive the test.
                LibDaqTools.ConversionFinished -= l_onFinished;
            }
        }

        [Fact]
        public void AmplitudeHistogramCountsTheChannelsWordsOfTheChosenGain()
        {
            string l_daq = Daq("ampl", 0x30302064, 0x30302064, 0x30302064, 0x303020C8, 0x30303032, 0x30402064);
            using (Held(l_daq))
                LibDaqTools.DaqToAmplitudeHistogram(l_daq, Channel(3), DaqProcess.AmplitudeId.CompareHG);
            var l_lines = File.ReadAllLines(Path.Combine(m_dir, "ampl.AmplHisto.CompareHG.CH3.csv"));
            // The header reports NB=4 out of the six words; the rest are not counted for CH3 at
            // CompareHG.
            Assert.Equal("Index;CH3[NB=4]", l_lines[0]);
            Assert.Equal("100;4", l_lines[101]);
            Assert.Equal("200;2", l_lines[201]);
            Assert.Equal("50;1", l_lines[51]);
        }

        [Fact]
        public void TimeDiffHistogramBinsRisingToFallingAndReportsEdgeErrors()
        {
            uint Edge(bool x_falling, uint x_time) => 0x20100000u | (x_falling ? 0x4000u : 0) | x_time;
            // the last pair crosses a GTS period: 200 + 4000 - 100 is past the last bin
            string l_daq = Daq("tdiff", Edge(false, 100), Edge(true, 150), Edge(false, 200), Edge(false, 300), Edge(true, 320), Edge(true, 400), Edge(false, 100), Edge(true, 0x8000 | 200));
            using (Held(l_daq))
                LibDaqTools.DaqToTimeHistogram(l_daq, Channel(1, true), DaqProcess.EdgeType.TimeDiff);

            Assert.StartsWith("DAQ to Time Histogram conversion: Impossible to perform TIME DIFF histogram with all channels", m_shown[0]);
            string l_out = Path.Combine(m_dir, "tdiff.TimeHisto.TimeDiff.CH1");
            var l_lines = File.ReadAllLines(l_out + ".csv");
            Assert.Equal("Index;CH1[NB=2]", l_lines[0]);
            // The two well-formed pairs are 150 − 100 = 50 and 320 − 300 = 20; the rising edge at
            // 200 followed by one at 300 counts as RISING_AFTER_RISING, and the falling edge at
            // 400 after the one at 320 as FALLING_AFTER_FALLING.
            Assert.Equal("50;2", l_lines[51]);
            Assert.Equal("20;2", l_lines[21]);
            var l_errors = File.ReadAllLines(l_out + ".ErrorBin.csv");
            Assert.Contains("RISING_AFTER_RISING;1", l_errors);
            Assert.Contains("FALLING_AFTER_FALLING;1", l_errors);
            Assert.Contains("OUT_OF_RANGE_BINING_INDEX;1", l_errors);
            Assert.StartsWith("DAQ to Time Histogram: Processing completed but some binning error(s)", m_shown.Last());
        }

        [Fact]
        public void GtsAndGateCheckReportsATrailerTagThatDiffersFromItsHeader()
        {
            // Seventy triples, each made of a word with tag t, a word with t again (999 when t =
            // 40) and a fixed third word, so the check should find exactly one error.
            var l_words = Enumerable.Range(1, 70).SelectMany(x_t => new[] { 0x10000000u | (uint)x_t, 0x40000000u | (uint)(x_t == 40 ? 999 : x_t), 0x50000000u }).ToArray();
            string l_daq = Daq("gts", l_words);
            using (Held(l_daq))
                LibDaqTools.GtsAndGateCheck(l_daq);
            Assert.Equal("GTS and Gate Check: Processing encountered non blocking error(s): 1 error(s) and 0 warning(s) found when checking GTS/Gate coherency, reported in 'gts-GtsGateErr.txt' file.", m_shown.Single());
            var l_report = File.ReadAllLines(Path.Combine(m_dir, "gts-GtsGateErr.txt"));
            // Counted from 1, the word carrying 999 is number 119: 39 full triples (117 words)
            // plus the second word of the 40th.
            Assert.Equal("Error 0:GTS Trailer Tag differs from Header Tag[40], read Tag[999] at word read 119", l_report[0]);

            var l_severity = DaqProcess.Severity.Info;
            // An input file that doesn't exist is reported with Error severity through the end
            // callback.
            new DaqProcess(LibDaqTools.NB_CHANNELS, false).startGtsAndGateCheck(l_daq + ".gone", l_daq + ".gone", (x_message, x_sev, x_title) => l_severity = x_sev);
            Assert.Equal(DaqProcess.Severity.Error, l_severity);
        }

        [Fact]
        public void GtsTimeWaiverOfAnotherFormatIsRefusedAndTheNextConversionRuns()
        {
            string l_daq = Daq("waiver", 0x00100005);
            // A waiver must be int[N,2]; int[1,3] is refused with a message, and the CSV
            // conversion that follows must still run.
            LibDaqTools.GtsAndGateCheck(l_daq, x_gtsTimeWaiver: new int[1, 3]);
            LibDaqTools.DaqToCsv(l_daq);
            Assert.Equal(new[] { "GTS/Gate check: Error while invoking GtsAndGateCheck : The  format for GTS Time Waiver is int[N,2]", "DAQ to CSV: Processing completed without errors" }, m_shown);
        }

        [Fact]
        public void OneDaqProcessWritesEachConversionToItsOwnFile()
        {
            string l_daq = Daq("again", 0x30302064, 0x30302064);
            var l_ends = new List<string>();
            Action<string, DaqProcess.Severity, string> l_end = (x_message, x_severity, x_title) => l_ends.Add(x_title + ": " + x_message);
            string Out(string x_name) => Path.Combine(m_dir, x_name + ".csv");
            // Each object runs several jobs in a row, and no output or error state may carry over
            // from one run to the next.
            var l_histo = new DaqProcess(LibDaqTools.NB_CHANNELS, false);
            var l_plot = new DaqProcess(32, false, ";", 4000, true);
            bool l_amplErrors;
            using (Held(l_daq))
            {
                l_histo.startDaqToCsv(l_daq, Out("first"), l_end);
                l_histo.startDaqToCsv(l_daq, Out("second"), l_end);
                l_histo.startDaqToAmplitudeHisto(l_daq, Out("ampl"), l_end, DaqProcess.AmplitudeId.CompareHG, Channel(3));
                l_histo.startDaqToAmplitudeHisto(l_daq, Out("ampl"), l_end, DaqProcess.AmplitudeId.CompareHG, Channel(3));
                // writeErrors returns null, and its out flag, checked at the end, must be false
                // after two amplitude runs with no binning error.
                Assert.Null(l_histo.writeErrors(out l_amplErrors));
                l_histo.startDaqToTimeHisto(l_daq, Out("time"), l_end, DaqProcess.EdgeType.TimeDiff, Channel(3));
                l_plot.startDaqToAmplitude(l_daq, Out("plot1"), l_end, DaqProcess.AmplitudeId.CompareHG, Channel(3));
                l_plot.startDaqToAmplitude(l_daq, Out("plot2"), l_end, DaqProcess.AmplitudeId.CompareHG, Channel(3));
            }

            // Each end report reads 'title: ' followed by an empty message.
            Assert.All(l_ends, x_end => Assert.EndsWith(": ", x_end));
            Assert.Equal(File.ReadAllLines(Out("first")), File.ReadAllLines(Out("second")));
            // A header plus one row for each of the two words.
            Assert.Equal(3, File.ReadAllLines(Out("second")).Length);
            Assert.StartsWith("Index;CH3", File.ReadLines(Out("time")).First());
            Assert.Equal(File.ReadAllLines(Out("plot1")), File.ReadAllLines(Out("plot2")));
            Assert.Null(l_histo.writeErrors(out var l_timeErrors));
            Assert.False(l_amplErrors || l_timeErrors, "a histogram run after another reports binning errors where there are none");
        }

        [Fact]
        public void HousekeepingExtractionWritesRawConvertedAndStatistics()
        {
            string l_base = Path.Combine(m_dir, "hk");
            // The two housekeeping rows read raw 2048 and 4095, converted 35.023 and 70.028, and
            // their raw average is (2048 + 4095) / 2 = 3071.5.
            using (Held(Daq("hk", 0xE0000800, 0xE0000FFF, 0xF0010000)))
                HouseKeeping.CheckAndExtractHkData(l_base, false);
            // Only the first column of each row, up to its first ';', is compared.
            Assert.Equal(new[] { "2048;", "4095;" }, File.ReadAllLines(l_base + ".csv").Skip(1).Select(x_l => x_l.Substring(0, x_l.IndexOf(';') + 1)));
            Assert.Equal(new[] { "35.023;", "70.028;" }, File.ReadAllLines(l_base + "_float.csv").Skip(1).Select(x_l => x_l.Substring(0, x_l.IndexOf(';') + 1)));
            Assert.StartsWith("Raw Average;3071.500;;", File.ReadAllLines(l_base + "_stats.csv")[1]);

            // a bare name is next to the input in the current folder; skipping every row leaves the statistics empty
            Environment.CurrentDirectory = m_dir;
            HouseKeeping.CheckAndExtractHkData("hk", false, 2);
            Assert.StartsWith("Raw Average;;", File.ReadAllLines(l_base + "_stats.csv")[1]);
        }
    }
}
