using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DramedorFrontEnd.Board;
using Gtk;
using Xunit;

namespace GpioBoard.Tests
{
    public class BoardTests : IDisposable
    {
        public void Dispose()
        {
            Environment.SetEnvironmentVariable("UFE_STANDIN_FIRMWARE", null);
            Environment.SetEnvironmentVariable("UFE_STANDIN_DAQ", null);
        }

        /// <summary>
        /// A version ending in 2.0 ticks the FEB v2 box and shows a mismatch warning against the
        /// expected 1.0 1.0 1.0 0.1, while the matching version leaves the box clear and the
        /// warning label hidden with empty text; Start DAQ is enabled after connecting in both
        /// cases.
        /// </summary>
        [Theory]
        [InlineData("1.0 1.0 1.0 0.1", false, "")]
        [InlineData("1.0 1.0 1.0 2.0", true, "Firmware version mismatch: board '1.0 1.0 1.0 2.0', expected '1.0 1.0 1.0 0.1'")]
        public void ConnectReadsTheFirmwareVersion(string x_firmware, bool x_febV2, string x_warning)
        {
            Environment.SetEnvironmentVariable("UFE_STANDIN_FIRMWARE", x_firmware);
            var l_window = App.Start();
            try
            {
                Gui.Click(l_window, "Connect");
                Gui.Run(() =>
                {
                    Assert.Equal(x_febV2, Gui.Find<CheckButton>(l_window, x_c => x_c.Name == "chkFEBv2").Active);
                    var l_warning = Gui.Find<Label>(l_window, x_l => x_l.Name == "lblWarning");
                    Assert.Equal(x_warning != "", l_warning.Visible);
                    Assert.Equal(x_warning, l_warning.Text);
                    Assert.True(Gui.Find<Button>(l_window, x_b => x_b.Label == "Start DAQ").Sensitive);
                });
            }
            finally
            {
                App.Close(l_window);
            }
        }

        [Fact]
        public void AppVersionShowsTheBoardFirmwareVersion()
        {
            Environment.SetEnvironmentVariable("UFE_STANDIN_FIRMWARE", "1.2 1.0 1.0 2.1");
            var l_window = App.Start();
            try
            {
                Gui.Click(l_window, "Connect");
                Gui.Post(() => Gui.Menu(l_window, "App")["Version"].Activate());
                Assert.Equal("Application versions: 1.2 1.0 1.0 2.1", Gui.Answer<MessageDialog>(ResponseType.Ok));
            }
            finally
            {
                App.Close(l_window);
            }
        }

        [Fact]
        public void EthernetLinkConnectsThroughTheEthernetProtocol()
        {
            // The callback edits the settings the app starts with, switching the link to Ethernet.
            var l_window = App.Start(x_settings => x_settings["BoardLibSettings"]["Configuration"]["BoardOnEthernet"]["Enabled"] = true);
            try
            {
                Gui.Run(() =>
                {
                    Assert.Contains("(Ethernet link)", Gui.Find<Label>(l_window, x_l => x_l.Name == "lblAppTitle").Text);
                    Assert.DoesNotContain("Upgrade FX3 firmware...", Gui.Menu(l_window, "Util").Keys);
                    Assert.IsType<EthBoardLink>(l_window.Link);
                });
                Gui.Click(l_window, "Connect");
                Gui.WaitFor(() => Gui.All(l_window).OfType<Label>().Any(x_l => x_l.Text == "Firmware version: 1.0 1.0 1.0 0.1"), "the firmware version");
            }
            finally
            {
                App.Close(l_window);
            }
        }

        [Fact]
        public void DaqWritesTheBoardWordsToTheFileAndTheMonitoringQueue()
        {
            var l_window = App.Start();
            try
            {
                // Ten thousand distinct words, each a fixed value ORed with its index, so any loss
                // or reordering shows in the comparisons below.
                var l_words = Enumerable.Range(0, 10000).Select(x_i => 0x30000000u | (uint)x_i).ToArray();
                Environment.SetEnvironmentVariable("UFE_STANDIN_DAQ", App.WriteWords("replay.daq", l_words));
                string l_daq = Path.Combine(App.Dir, "run.daq");
                Gui.Click(l_window, "Connect");
                Gui.Run(() => l_window.DaqFilename = l_daq);
                Gui.Click(l_window, "Start DAQ");
                Gui.WaitFor(() => Gui.Find<Button>(l_window, x_b => x_b.Label == "Start DAQ").Sensitive, "the end of the DAQ");

                // The DAQ file written by the run must be byte for byte the replayed file.
                Assert.Equal(File.ReadAllBytes(Environment.GetEnvironmentVariable("UFE_STANDIN_DAQ")), File.ReadAllBytes(l_daq));
                var l_queued = new List<uint>();
                uint l_word = 0;
                // Draining the monitoring queue after the run must yield every word in order; the
                // loop ends when MonitoringDeQueue returns false.
                while (l_window.Link.Writer.MonitoringDeQueue(ref l_word))
                    l_queued.Add(l_word);
                Assert.Equal(l_words, l_queued);
            }
            finally
            {
                App.Close(l_window);
            }
        }

        [Fact]
        public void MissingReplayFileReachesTheProtocolErrorHandler()
        {
            var l_window = App.Start();
            try
            {
                // A replay file that doesn't exist makes the run fail with a protocol error
                // dialog, and Start DAQ is enabled again afterwards.
                Environment.SetEnvironmentVariable("UFE_STANDIN_DAQ", Path.Combine(App.Dir, "none.daq"));
                Gui.Click(l_window, "Connect");
                Gui.Click(l_window, "Start DAQ");
                Assert.StartsWith("Error during Protocol communication (asynchronous CMD/ANS): ", Gui.Answer<MessageDialog>(ResponseType.Ok));
                Gui.WaitFor(() => Gui.Find<Button>(l_window, x_b => x_b.Label == "Start DAQ").Sensitive, "the end of the DAQ");
            }
            finally
            {
                App.Close(l_window);
            }
        }

        [Fact]
        public void Fx3UpgradeWritesTheImageAndReportsItsProgress()
        {
            var l_window = App.Start();
            try
            {
                string l_image = Path.Combine(App.Dir, "fx3.img");
                // For a 2500-byte image, the expected steps 40 and 81 are 1024 and 2048 of 2500
                // bytes rounded down to a percent, followed by 100 at the end.
                File.WriteAllBytes(l_image, new byte[2500]);
                var l_link = (USBBoardLink)l_window.Link;
                var l_percents = new List<byte>();
                l_link.OnFx3UpgradeStatus += (x_percent, x_text) => { lock (l_percents) l_percents.Add(x_percent); };
                Gui.Click(l_window, "Connect");
                Gui.Run(() => l_link.UpgradeFx3(l_image));
                Assert.Equal("FX3 upgrade: FX3 firmware upgrade done: 2500 bytes written", Gui.Answer<MessageDialog>(ResponseType.Ok));
                Assert.Equal(new byte[] { 40, 81, 100 }, l_percents);
            }
            finally
            {
                App.Close(l_window);
            }
        }
    }
}
