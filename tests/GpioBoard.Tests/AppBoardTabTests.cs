/*
 * Drives the running main window through its Board-tab buttons and checks what the plot windows
 * they open report. Each test starts the app and writes raw 32-bit words to a DAQ file with
 * App.WriteWords. It then clicks a button, answers the channel dialog with ChooseAllChannels and
 * polls the top-level windows with WaitForWindow until the expected plot appears. Clicks that lead
 * to a dialog are posted with Gui.Post, so Gui.Answer can reply to that dialog from the test,
 * while reads of window state go through Gui.Run. Every test closes the window in a finally block,
 * and Dispose clears UFE_STANDIN_DAQ so a replay file set by one test is not seen by the next.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using DramedorFrontEnd.GuiTools;
using DramedorFrontEnd.Tools;
using Gtk;
using Xunit;

namespace GpioBoard.Tests
{
    /// <summary>
    /// The application buttons that LibGraphics packs into the Board tab.
    /// </summary>
    public class AppBoardTabTests : IDisposable
    {
        public void Dispose()
        {
            Environment.SetEnvironmentVariable("UFE_STANDIN_DAQ", null);
        }

        static void ChooseAllChannels()
        {
            // Ticks the 'All channels' box inside the dialog before replying OK, so the plot that
            // follows covers every channel.
            Gui.Answer<ChannelSelectDialog>(ResponseType.Ok, x_dialog => Gui.Find<CheckButton>(x_dialog, x_c => x_c.Label == "All channels").Active = true);
        }

        static T WaitForWindow<T>(Func<T, bool> x_ready) where T : Window
        {
            T l_window = null;
            // The window is captured inside the polled predicate, so the caller gets the very
            // instance that satisfied it.
            Gui.WaitFor(() => (l_window = Window.ListToplevels().OfType<T>().FirstOrDefault(x_w => x_w.Visible && x_ready(x_w))) != null, "a " + typeof(T).Name);
            return l_window;
        }

        /// <summary>
        /// The same housekeeping words convert differently depending on the chkFEBv2 box: channel 0
        /// reads 70.028 V as v1 and 6.564 V as v2, and channel 16 changes from a 3V3 voltage to a
        /// temperature.
        /// </summary>
        [Theory]
        [InlineData(false, "CH0 HV0(V): 1 points, last 70.028", "CH16 3V3_MAX10_ADC(V): 1 points, last 0.098")]
        [InlineData(true, "CH0 HV0(V): 1 points, last 6.564", "CH16 POWER_MEZZA_T2V2(°C): 1 points, last 274.580")]
        public void PlotHkbConvertsTheHousekeepingWordsOfTheFebVersion(bool x_febV2, string x_channel0, string x_channel16)
        {
            var l_window = App.Start();
            try
            {
                string l_daq = App.WriteWords("hk.daq", 0xE0000FFF, 0xE0100064);
                Gui.Run(() => l_window.DaqFilename = l_daq);
                if (x_febV2)
                    Gui.Run(() => Gui.Find<CheckButton>(l_window, x_c => x_c.Name == "chkFEBv2").Click());
                Gui.Post(() => Gui.Find<Button>(l_window, x_b => x_b.Label == "Plot HKB").Click());
                ChooseAllChannels();
                var l_plot = WaitForWindow<PlotWindow>(x_w => true);
                // The summary holds one line per channel, so each expected text must match a whole
                // line.
                var l_lines = Gui.Run(() => l_plot.SummaryText).Split('\n');
                Assert.Contains(x_channel0, l_lines);
                Assert.Contains(x_channel16, l_lines);
            }
            finally
            {
                App.Close(l_window);
            }
        }

        [Fact]
        public void PlotHgAndPlotTDiffOpenHistogramWindows()
        {
            var l_window = App.Start();
            try
            {
                // Edge ORs a flag picked by x_falling into a fixed value together with the time,
                // so a rising edge at 100 and a falling edge at 150 give the 50 expected below.
                uint Edge(bool x_falling, uint x_time) => (x_falling ? 0x20004000u : 0x20000000u) | x_time;
                // Three words of one value and five of another are expected below as 3 CH2 events
                // and 5 CH9 events; the two edges follow them.
                var l_words = Enumerable.Repeat(0x30202010u, 3).Concat(Enumerable.Repeat(0x30902020u, 5)).Concat(new[] { Edge(false, 100), Edge(true, 150) });
                string l_daq = App.WriteWords("histo.daq", l_words.ToArray());
                Gui.Run(() => l_window.DaqFilename = l_daq);
                Gui.Post(() => Gui.Find<Button>(l_window, x_b => x_b.Label == "PlotHG").Click());
                ChooseAllChannels();
                var l_plot = WaitForWindow<HistogramPlotWindow>(x_w => true);
                // Only the first two summary lines are compared, so lines for any other channel
                // don't matter.
                Assert.Equal(new[] { "CH2: 3 events, mean 16.00", "CH9: 5 events, mean 32.00" }, Gui.Run(() => l_plot.SummaryText).Split('\n').Take(2));

                Gui.Post(() => Gui.Find<Button>(l_window, x_b => x_b.Label == "Plot TDiff").Click());
                ChooseAllChannels();
                // Time difference refuses all channels at once; the error names channel '0', and
                // the histogram is then built for that channel alone from its one pair, 150 − 100
                // = 50.
                Assert.StartsWith("DAQ to Plot Time Histogram error: Impossible to perform TIME DIFF histogram with all channels at a time, channel '0'", Gui.Answer<MessageDialog>(ResponseType.Ok));
                // The predicate skips the PlotHG window that is still open, so only the new
                // TimeDiff window is returned.
                l_plot = WaitForWindow<HistogramPlotWindow>(x_w => x_w != l_plot);
                Assert.StartsWith("CH0: 1 events, mean 50.00", Gui.Run(() => l_plot.SummaryText));
                Assert.EndsWith(" - TimeDiff", Gui.Run(() => l_plot.Title));
            }
            finally
            {
                App.Close(l_window);
            }
        }

        [Fact]
        public void HgMonitoringCountsTheHgWordsOfTheDaq()
        {
            var l_window = App.Start();
            try
            {
                // A backlog larger than one refresh decodes: each refresh that runs out of time must keep the words it leaves
                var l_words = Enumerable.Repeat(0x30202010u, 3).Concat(Enumerable.Repeat(0x30902020u, 5))
                    .Concat(new[] { 0x30903020u, 0x20904020u, 0x00100001u }).Concat(Enumerable.Repeat(0x30A02030u, 2000000)).ToArray();
                // The acquisition replays this file through UFE_STANDIN_DAQ, while run.daq is the
                // file it writes.
                Environment.SetEnvironmentVariable("UFE_STANDIN_DAQ", App.WriteWords("hg.daq", l_words));
                string l_run = Path.Combine(App.Dir, "run.daq");
                Gui.Run(() => l_window.DaqFilename = l_run);
                Gui.Post(() => Gui.Find<Button>(l_window, x_b => x_b.Label == "HG Monitoring Plot").Click());
                ChooseAllChannels();
                Gui.Click(l_window, "Connect");
                Gui.Run(() =>
                {
                    Gui.Find<Button>(l_window, x_b => x_b.Label == "Start DAQ").Click();
                    // The wait runs inside Gui.Run, so the GUI loop stays busy until run.daq is
                    // within 4096 bytes (1024 words) of its full 2,000,011 words × 4 bytes; the
                    // monitoring refresh then meets the whole backlog at once.
                    Assert.True(SpinWait.SpinUntil(() => File.Exists(l_run) && new FileInfo(l_run).Length >= l_words.Length * 4L - 4096, 20000));
                });
                // Waiting for all 2,000,000 CH10 events shows that no words were lost between
                // refreshes.
                var l_plot = WaitForWindow<HistogramPlotWindow>(x_w => x_w.SummaryText.Contains("CH10: 2000000 events"));
                Assert.Equal(new[] { "CH2: 3 events, mean 16.00", "CH9: 5 events, mean 32.00" }, Gui.Run(() => l_plot.SummaryText).Split('\n').Take(2));

                Gui.Post(() => Gui.Find<Button>(l_window, x_b => x_b.Label == "HG Monitoring Plot").Click());
                // A second request while the monitoring window is open is refused with this
                // dialog.
                Assert.Equal("Error: Monitoring window is already connected!", Gui.Answer<MessageDialog>(ResponseType.Ok));

                // A Delete event closes the monitoring window, after which the button again offers
                // the channel dialog, and the test cancels it.
                Gui.Run(() => l_plot.ProcessEvent(Gdk.EventHelper.New(Gdk.EventType.Delete)));
                Gui.Post(() => Gui.Find<Button>(l_window, x_b => x_b.Label == "HG Monitoring Plot").Click());
                Gui.Answer<ChannelSelectDialog>(ResponseType.Cancel);
            }
            finally
            {
                App.Close(l_window);
            }
        }
    }
}
