// Stand-in for the maker's DramedorFrontEnd library (DramedorFrontEnd.Board): the link to the board over the
// application's protocol: connect, firmware version, configuration, DAQ to a file, monitoring queue, FX3 upgrade.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using DramedorFrontEnd.Config;
using DramedorFrontEnd.Tools;
using UFE_DramedorFrontEnd.Ethernet;
using UFE_DramedorFrontEnd.Protocol;
using UFE_DramedorFrontEnd.ThreadSync;
using UFE_DramedorFrontEnd.USB;

namespace DramedorFrontEnd.Board
{
    public enum GuiEnable { Init, Connected, Started, Busy }

    public enum ConfigureMode { DaqAll }

    public class VersionNumber
    {
        public int MajorVersion;
        public int MinorVersion;
    }

    class MonitoringQueue : IUFE_ThreadSyncWriter
    {
        readonly ConcurrentQueue<uint> m_words = new ConcurrentQueue<uint>();

        public void Enqueue(uint x_word)
        {
            m_words.Enqueue(x_word);
        }

        public bool MonitoringDeQueue(ref uint x_word)
        {
            return m_words.TryDequeue(out x_word);
        }
    }

    public abstract class BoardLink : IDisposable
    {
        const int DaqBlockWords = 4096;

        readonly BoardLibSettings m_settings;
        readonly Func<bool> m_autoBoardId;
        readonly MonitoringQueue m_monitoring = new MonitoringQueue();
        byte m_boardId;
        Thread m_daqThread;
        volatile bool m_daqStop;

        protected UFE_Protocol Protocol { get; private set; }

        protected BoardLink(DataTreeRoot x_dataTree, BoardLibSettings x_settings, MainThread x_mainThread, UserInput x_userInput, Func<bool> x_autoBoardId)
        {
            DataTree = x_dataTree;
            m_settings = x_settings;
            MainThread = x_mainThread;
            UserInput = x_userInput;
            m_autoBoardId = x_autoBoardId;
            m_boardId = x_settings.BoardId.Default;
        }

        public DataTreeRoot DataTree { get; }
        public MainThread MainThread { get; }
        public UserInput UserInput { get; }
        public IUFE_ThreadSyncWriter Writer { get { return m_monitoring; } }
        bool Connected { get { return Protocol != null; } }

        public event Action OnDaqBeforeStart;
        public event Action OnDaqEnded;
        public event Action<GuiEnable> OnGuiEnabled;
        public event Action<string, string> OnFirmwareVersionGot;
        public event Action<bool> OnDaqBlink;
        public event Action<string> OnLog;

        protected abstract UFE_Protocol CreateProtocol();

        protected void Log(string x_text)
        {
            OnLog?.Invoke(x_text);
        }

        protected void RaiseGuiEnabled(GuiEnable x_en)
        {
            OnGuiEnabled?.Invoke(x_en);
        }

        protected bool CheckConnected()
        {
            if (!Connected)
                UserInput.Show("The board is not connected", "Board link", MessageSeverity.Error);
            return Connected;
        }

        public void Connect()
        {
            try
            {
                var l_protocol = CreateProtocol();
                l_protocol.Trace += Log;
                if (m_autoBoardId())
                    m_boardId = l_protocol.GetBoardId();
                l_protocol.Board = m_boardId;
                string l_version = l_protocol.GetVersion();
                Protocol = l_protocol;
                string l_expected = DataTree.Desc.FirmwareVersion;
                string l_warning = string.IsNullOrEmpty(l_expected) || l_expected == l_version ? ""
                    : $"Firmware version mismatch: board '{l_version}', expected '{l_expected}'";
                OnFirmwareVersionGot?.Invoke(l_version, l_warning);
                RaiseGuiEnabled(GuiEnable.Connected);
            }
            catch (Exception l_ex)
            {
                Protocol = null;
                UserInput.Show(l_ex.Message, "Connection error", MessageSeverity.Error);
            }
        }

        public void SetBoardId(byte x_boardId)
        {
            m_boardId = x_boardId;
            if (Protocol != null)
                Protocol.Board = x_boardId;
        }

        public string GetFirmwareVersion(out string x_second)
        {
            x_second = string.Empty;
            return Connected ? Protocol.GetVersion() : null;
        }

        /// <summary>
        /// Parses space-separated major.minor numbers.
        /// </summary>
        public static bool GetVersion(string x_version, out VersionNumber[] x_numbers)
        {
            x_numbers = null;
            if (string.IsNullOrWhiteSpace(x_version))
                return false;
            var l_parts = x_version.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(x_part => x_part.Split('.')).ToArray();
            if (l_parts.Any(x_part => x_part.Length != 2 || !x_part.All(x_n => int.TryParse(x_n, out _))))
                return false;
            x_numbers = l_parts.Select(x_part => new VersionNumber { MajorVersion = int.Parse(x_part[0]), MinorVersion = int.Parse(x_part[1]) }).ToArray();
            return true;
        }

        /// <summary>
        /// The board address of a value: GUI (4 bits), array (4 bits), variable (8 bits), element (16 bits).
        /// </summary>
        uint Address(DataTreeVar x_var)
        {
            int l_gui = Array.IndexOf(DataTree.GuiRoots, x_var.Array.Gui);
            int l_array = Array.IndexOf(x_var.Array.Gui.Arrays, x_var.Array);
            int l_var = x_var.Array.Desc.Variables.IndexOf(x_var.Desc);
            return (uint)(l_gui & 0xF) << 28 | (uint)(l_array & 0xF) << 24 | (uint)(l_var & 0xFF) << 16 | (uint)(x_var.Array.Desc.Offset + x_var.Index) & 0xFFFF;
        }

        /// <summary>
        /// Block 1: every value of the arrays (all when null); block 2: the user parameters of the same arrays.
        /// </summary>
        public void BoardConfigure(ConfigureMode x_mode, DataTreeArray[] x_arrays = null)
        {
            if (!CheckConnected())
                return;
            var l_vars = (x_arrays ?? DataTree.GuiRoots.SelectMany(x_gui => x_gui.Arrays).ToArray()).SelectMany(x_array => x_array.Vars).ToArray();
            Func<bool, uint[]> l_block = x_user => l_vars.Where(x_var => x_var.Desc.User == x_user).SelectMany(x_var => new[] { Address(x_var), (uint)x_var.Value }).ToArray();
            try
            {
                Protocol.Configure(l_block(false), l_block(true));
            }
            catch (Exception l_ex)
            {
                UserInput.Show(l_ex.Message, "Configuration error", MessageSeverity.Error);
            }
        }

        public void UpdateUserParameters(DataTreeVar x_var)
        {
            Log($"User parameter {x_var.Path}[{x_var.Index}] = {x_var.Value}");
            if (Connected)
                Protocol.Configure(new uint[0], new[] { Address(x_var), (uint)x_var.Value });
        }

        public void StartDaq(string x_file)
        {
            if (!CheckConnected() || m_daqThread != null)
                return;
            OnDaqBeforeStart?.Invoke();
            RaiseGuiEnabled(GuiEnable.Started);
            m_daqStop = false;
            m_daqThread = new Thread(() => RunDaq(x_file)) { IsBackground = true, Name = "DAQ" };
            m_daqThread.Start();
        }

        public void StopDaq()
        {
            m_daqStop = true;
        }

        void RunDaq(string x_file)
        {
            var l_buffer = new uint[DaqBlockWords];
            bool l_blink = false;
            try
            {
                using (var l_writer = new BinaryWriter(File.Create(x_file)))
                {
                    if (Protocol.StartDaq())
                    {
                        int l_count;
                        while (!m_daqStop && (l_count = Protocol.ReadDaq(l_buffer)) > 0)
                        {
                            for (int l_i = 0; l_i < l_count; l_i++)
                            {
                                l_writer.Write(l_buffer[l_i]);
                                if (m_settings.Readout.MonitoringQueue)
                                    m_monitoring.Enqueue(l_buffer[l_i]);
                            }
                            l_blink = !l_blink;
                            OnDaqBlink?.Invoke(l_blink);
                        }
                        Protocol.StopDaq();
                    }
                }
            }
            catch (Exception l_ex)
            {
                UserInput.Show(l_ex.Message, "DAQ error", MessageSeverity.Error);
            }
            m_daqThread = null;
            OnDaqBlink?.Invoke(false);
            OnDaqEnded?.Invoke();
            RaiseGuiEnabled(GuiEnable.Connected);
        }

        public void Dispose()
        {
            m_daqStop = true;
            m_daqThread?.Join(1000);
            Protocol = null;
        }
    }

    public class USBBoardLink : BoardLink
    {
        const int EepromBlockBytes = 1024;

        readonly Func<UFE_USB, UFE_USBProtocol> m_create;

        public USBBoardLink(DataTreeRoot x_dataTree, BoardLibSettings x_settings, Func<UFE_USB, UFE_USBProtocol> x_create, MainThread x_mainThread, UserInput x_userInput, Func<bool> x_autoBoardId)
            : base(x_dataTree, x_settings, x_mainThread, x_userInput, x_autoBoardId)
        {
            m_create = x_create;
        }

        public event Action<byte, string> OnFx3UpgradeStatus;
        public event Action<string> OnFx3UpgradeDone;

        protected override UFE_Protocol CreateProtocol()
        {
            return m_create(new UFE_USB());
        }

        /// <summary>
        /// Writes the image to the board's EEPROM in blocks, reporting the progress, on a thread of its own.
        /// </summary>
        public Thread UpgradeFx3(string x_image)
        {
            if (!CheckConnected())
                return null;
            RaiseGuiEnabled(GuiEnable.Busy);
            var l_thread = new Thread(() =>
            {
                string l_result;
                try
                {
                    byte[] l_image = File.ReadAllBytes(x_image);
                    for (int l_done = 0; l_done < l_image.Length; l_done += EepromBlockBytes)
                    {
                        int l_size = Math.Min(EepromBlockBytes, l_image.Length - l_done);
                        Protocol.WriteEeprom((uint)l_done, l_image.Skip(l_done).Take(l_size).ToArray());
                        OnFx3UpgradeStatus?.Invoke((byte)((l_done + l_size) * 100L / l_image.Length), $"{l_done + l_size}/{l_image.Length} bytes");
                    }
                    l_result = $"FX3 firmware upgrade done: {l_image.Length} bytes written";
                }
                catch (Exception l_ex)
                {
                    l_result = "FX3 firmware upgrade failed: " + l_ex.Message;
                }
                OnFx3UpgradeDone?.Invoke(l_result);
                RaiseGuiEnabled(GuiEnable.Connected);
            }) { IsBackground = true, Name = "FX3 upgrade" };
            l_thread.Start();
            return l_thread;
        }
    }

    public class EthBoardLink : BoardLink
    {
        readonly Func<UFE_UDPClient, UFE_EthProtocol> m_create;

        public EthBoardLink(DataTreeRoot x_dataTree, BoardLibSettings x_settings, Func<UFE_UDPClient, UFE_EthProtocol> x_create, MainThread x_mainThread, UserInput x_userInput, Func<bool> x_autoBoardId)
            : base(x_dataTree, x_settings, x_mainThread, x_userInput, x_autoBoardId)
        {
            m_create = x_create;
        }

        protected override UFE_Protocol CreateProtocol()
        {
            return m_create(new UFE_UDPClient());
        }
    }
}
