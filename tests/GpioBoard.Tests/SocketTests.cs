/*
 * Checks that a socket server enabled in the settings answers line-based script calls on the
 * configured port. It also checks that switching the server off closes the port and switching it
 * back on reopens it. Requests go out and replies come back through the Ask helper.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GpioBoard.Tests
{
    public class SocketTests
    {
        /// <summary>
        /// Reads one reply line per sent line and ends each with "|". With no lines it only
        /// connects and returns "", which shows the port is listening.
        /// </summary>
        static string Ask(int x_port, params string[] x_lines)
        {
            using (var l_client = new TcpClient("127.0.0.1", x_port))
            using (var l_reader = new StreamReader(l_client.GetStream()))
            using (var l_writer = new StreamWriter(l_client.GetStream()) { AutoFlush = true })
            {
                string l_answers = "";
                foreach (var l_line in x_lines)
                {
                    l_writer.WriteLine(l_line);
                    l_answers += l_reader.ReadLine() + "|";
                }
                return l_answers;
            }
        }

        [Fact]
        public void ScriptCallsAreServedOnTheSettingsPort()
        {
            // The OS picks a free port, which is released at once so the program can bind it.
            var l_free = new TcpListener(IPAddress.Loopback, 0);
            l_free.Start();
            int l_port = ((IPEndPoint)l_free.LocalEndpoint).Port;
            l_free.Stop();
            // Replaces the whole SocketServer object with the start flag and the chosen port.
            var l_window = App.Start(x_settings => x_settings["BoardLibSettings"]["Configuration"]["SocketServer"] = new JObject { ["StartSocketServer"] = true, ["Port"] = l_port });
            try
            {
                App.WriteWords("fee.daq", 0x81FFAAB8, 0x00000001, 0xC0000010, 0x00000001, 0x00000000, 0x0208B123,
                    0x00000081, 0x00000001, 0x00000000, 0x82FF3333, 0xCAFEDECA);
                string l_fee = Path.Combine(App.Dir, "fee");
                // the DAQ file held open by an acquisition that lets readers in
                using (new FileStream(l_fee + ".daq", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                    Assert.Equal("11|-1|ERROR: 'None' is not a method callable from the socket|ERROR: 'Nope' is not a method callable from the socket|11|",
                        Ask(l_port, "CheckAndExtractFEEData " + l_fee, "CheckAndExtractFEEData " + l_fee + "-none", "None " + l_fee, "Nope", "CheckAndExtractFEEData " + l_fee));
                // The call writes fee.csv beside the DAQ file, and its seventh line starts with
                // the sixth word written above, in 0x form.
                var l_csv = File.ReadAllLines(l_fee + ".csv");
                Assert.Equal(11, l_csv.Length);
                Assert.StartsWith("0x0208B123;RAW_DATA;", l_csv[6]);

                Gui.Run(() => l_window.ShowSocketServer(false));
                // With the server stopped the connection is refused, and the TcpClient constructor
                // throws.
                Assert.Throws<SocketException>(() => Ask(l_port));
                Gui.Run(() => l_window.ShowSocketServer(true));
                Assert.Equal("", Ask(l_port));
            }
            finally
            {
                // Runs even after a failed assertion, so the server and windows do not carry over
                // to the next test.
                App.Close(l_window);
            }
        }
    }
}
