// Stand-in for the maker's UFE_DramedorFrontEnd library (protocol, USB/Ethernet devices, scripting, thread sync)
// and a plain in-process stand-in of the board itself behind UFE_USB and UFE_UDPClient:
// firmware version from UFE_STANDIN_FIRMWARE, DAQ words replayed from the .daq file named by UFE_STANDIN_DAQ.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DramedorFrontEnd.GuiTools;

namespace UFE_DramedorFrontEnd
{
    /// <summary>
    /// The board stand-in: answers to its own id and to broadcast, stores configuration and EEPROM writes.
    /// </summary>
    public abstract class StandInBoard
    {
        public const byte OwnBoardId = 1;
        public const byte Broadcast = 0xFF;
        const string DefaultFirmware = "1.0 1.0 1.0 0.1";

        BinaryReader m_daq;

        internal Dictionary<uint, uint> Configuration { get; } = new Dictionary<uint, uint>();
        internal Dictionary<uint, byte> Eeprom { get; } = new Dictionary<uint, byte>();

        internal string Firmware
        {
            get { return Environment.GetEnvironmentVariable("UFE_STANDIN_FIRMWARE") ?? DefaultFirmware; }
        }

        internal void CheckAddressed(byte x_board)
        {
            if (x_board != OwnBoardId && x_board != Broadcast)
                throw new IOException($"No answer from board {x_board}");
        }

        internal void StartDaq()
        {
            string l_file = Environment.GetEnvironmentVariable("UFE_STANDIN_DAQ");
            m_daq = string.IsNullOrEmpty(l_file) ? null : new BinaryReader(File.OpenRead(l_file));
        }

        internal int ReadDaq(uint[] x_buffer)
        {
            if (m_daq == null)
                return 0;
            int l_count = 0;
            while (l_count < x_buffer.Length && m_daq.BaseStream.Position + 4 <= m_daq.BaseStream.Length)
                x_buffer[l_count++] = m_daq.ReadUInt32();
            return l_count;
        }

        internal void StopDaq()
        {
            m_daq?.Close();
            m_daq = null;
        }
    }
}

namespace UFE_DramedorFrontEnd.USB
{
    public class UFE_USB : StandInBoard
    {
    }
}

namespace UFE_DramedorFrontEnd.Ethernet
{
    public class UFE_UDPClient : StandInBoard
    {
    }
}

namespace UFE_DramedorFrontEnd.ThreadSync
{
    public interface IUFE_ThreadSyncWriter
    {
        bool MonitoringDeQueue(ref uint x_word);
    }
}

namespace UFE_DramedorFrontEnd.Protocol
{
    using UFE_DramedorFrontEnd.Ethernet;
    using UFE_DramedorFrontEnd.USB;

    /// <summary>
    /// The board commands; each is logged, and the asynchronous DAQ errors go to the error handler.
    /// </summary>
    public class UFE_Protocol
    {
        public static class Mask
        {
            public static byte getWordId(uint x_word)
            {
                return (byte)(x_word >> 28);
            }
        }

        readonly StandInBoard m_device;
        readonly int[] m_sleepMs;
        readonly bool m_broadcast;
        readonly Action<string> m_onCommand;
        readonly Action<string> m_onAnswer;
        readonly Action<string> m_onError;

        protected UFE_Protocol(StandInBoard x_device, byte x_board, int[] x_sleepMs, bool x_broadcast, Action<string> x_onCommand, Action<string> x_onAnswer, Action<string> x_onError)
        {
            m_device = x_device;
            Board = x_board;
            m_sleepMs = x_sleepMs ?? new int[0];
            m_broadcast = x_broadcast;
            m_onCommand = x_onCommand;
            m_onAnswer = x_onAnswer;
            m_onError = x_onError;
        }

        public byte Board { get; set; }

        /// <summary>
        /// What is sent and received, for the link's debug log.
        /// </summary>
        public event Action<string> Trace;

        T Command<T>(string x_command, Func<T> x_run, bool x_toAll = false)
        {
            byte l_target = x_toAll || m_broadcast ? StandInBoard.Broadcast : Board;
            string l_text = $"CMD board {l_target}: {x_command}";
            m_onCommand?.Invoke(l_text);
            Trace?.Invoke(l_text);
            m_device.CheckAddressed(l_target);
            T l_answer = x_run();
            l_text = $"ANS: {x_command} -> {l_answer}";
            m_onAnswer?.Invoke(l_text);
            Trace?.Invoke(l_text);
            return l_answer;
        }

        public string GetVersion()
        {
            return Command("GetVersion", () => m_device.Firmware);
        }

        public byte GetBoardId()
        {
            return Command("GetBoardId", () => StandInBoard.OwnBoardId, true);
        }

        /// <summary>
        /// Sends two blocks of address/value pairs, sleeping the first setting between them and the second after.
        /// </summary>
        public void Configure(uint[] x_block1, uint[] x_block2)
        {
            Command($"Configure block 1: {x_block1.Length / 2} values", () => Write(x_block1));
            if (m_sleepMs.Length > 0)
                Thread.Sleep(m_sleepMs[0]);
            Command($"Configure block 2: {x_block2.Length / 2} values", () => Write(x_block2));
            if (m_sleepMs.Length > 1)
                Thread.Sleep(m_sleepMs[1]);
        }

        int Write(uint[] x_block)
        {
            for (int l_i = 0; l_i + 1 < x_block.Length; l_i += 2)
            {
                m_device.Configuration[x_block[l_i]] = x_block[l_i + 1];
                Trace?.Invoke($"  0x{x_block[l_i]:X8} = {x_block[l_i + 1]}");
            }
            return x_block.Length / 2;
        }

        public void WriteEeprom(uint x_address, byte[] x_data)
        {
            Command($"WriteEeprom 0x{x_address:X8}: {x_data.Length} bytes", () =>
            {
                for (int l_i = 0; l_i < x_data.Length; l_i++)
                    m_device.Eeprom[x_address + (uint)l_i] = x_data[l_i];
                return x_data.Length;
            });
        }

        public bool StartDaq()
        {
            return Asynchronous(() => Command("StartDaq", () => { m_device.StartDaq(); return true; }), false);
        }

        /// <summary>
        /// The words the board has; 0 at the end of its words, -1 after an error.
        /// </summary>
        public int ReadDaq(uint[] x_buffer)
        {
            return Asynchronous(() => m_device.ReadDaq(x_buffer), -1);
        }

        public void StopDaq()
        {
            Asynchronous(() => Command("StopDaq", () => { m_device.StopDaq(); return true; }), false);
        }

        T Asynchronous<T>(Func<T> x_run, T x_failed)
        {
            try
            {
                return x_run();
            }
            catch (Exception l_ex) when (m_onError != null)
            {
                Trace?.Invoke("ERROR: " + l_ex.Message);
                m_onError(l_ex.Message);
                return x_failed;
            }
        }
    }

    public class UFE_USBProtocol : UFE_Protocol
    {
        public UFE_USBProtocol(UFE_USB x_usb, byte x_board, int[] x_sleepMs, bool x_broadcast, Action<string> x_onCommand, Action<string> x_onAnswer, Action<string> x_onError)
            : base(x_usb, x_board, x_sleepMs, x_broadcast, x_onCommand, x_onAnswer, x_onError) { }
    }

    public class UFE_EthProtocol : UFE_Protocol
    {
        public UFE_EthProtocol(UFE_UDPClient x_eth, byte x_board, int[] x_sleepMs, bool x_broadcast, Action<string> x_onCommand, Action<string> x_onAnswer, Action<string> x_onError)
            : base(x_eth, x_board, x_sleepMs, x_broadcast, x_onCommand, x_onAnswer, x_onError) { }
    }
}

namespace UFE_DramedorFrontEnd.Scripting
{
    [AttributeUsage(AttributeTargets.Method)]
    public class VisibleFromScriptNoInvokeAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class VisibleFromSocketNoInvokeAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class VisibleFromScriptRunOnSocketNoInvokeAttribute : Attribute { }

    public class Synchronization
    {
        public void Sleep(int x_ms)
        {
            Thread.Sleep(x_ms);
        }

        /// <summary>
        /// Runs the call on the GTK thread when the application has one.
        /// </summary>
        public T GuiCall<T>(Func<T> x_call)
        {
            var l_mainThread = FlexibleMessageBox.MainThreadHandle;
            return l_mainThread != null ? l_mainThread.RunOnMainThread(x_call) : x_call();
        }
    }

    public class UFE_BaseSynchronization
    {
        public Synchronization Sync { get; } = new Synchronization();
    }
}
