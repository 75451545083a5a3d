// Stand-in for the maker's DramedorFrontEnd library (DramedorFrontEnd.Tools): user messages, main thread
// access, settings files and assembly versions, written from what the project's files call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;

namespace DramedorFrontEnd.Tools
{
    public enum MessageSeverity { normal, Information, Warning, Error }

    public enum UserInputChoices { Ok, OkCancel, YesNo }

    public enum UserInputResponse { Ok, Cancel, Yes, No }

    public enum DirectoryCategory { Daq, Config, Firmware }

    /// <summary>
    /// Every message of the program ends in the callback that the application hands in.
    /// </summary>
    public class UserInput
    {
        readonly Func<string, string, UserInputChoices, UserInputResponse> m_show;

        public UserInput(Func<string, string, UserInputChoices, UserInputResponse> x_show)
        {
            m_show = x_show;
        }

        public UserInputResponse Show(string x_text, string x_title)
        {
            return m_show(x_text, x_title, UserInputChoices.Ok);
        }

        public UserInputResponse Show(string x_text, MessageSeverity x_severity)
        {
            return m_show(x_text, x_severity.ToString(), UserInputChoices.Ok);
        }

        public UserInputResponse Show(string x_text, string x_title, MessageSeverity x_severity)
        {
            return m_show(x_text, x_title, UserInputChoices.Ok);
        }

        public UserInputResponse Show(string x_text, string x_title, UserInputChoices x_choices, UserInputResponse x_default, MessageSeverity x_severity = MessageSeverity.normal)
        {
            return m_show(x_text, x_title, x_choices);
        }

        public UserInputResponse ShowAlways(Exception x_exception, string x_title, UserInputChoices x_choices)
        {
            return m_show(x_exception?.Message ?? "Unknown error", x_title, x_choices);
        }
    }

    /// <summary>
    /// Runs code on the thread that created it (the GTK thread), through the invoke the application hands in.
    /// </summary>
    public class MainThread
    {
        readonly Action<Action> m_invoke;
        readonly int m_threadId;

        public MainThread(Action<Action> x_invoke)
        {
            m_invoke = x_invoke;
            m_threadId = Thread.CurrentThread.ManagedThreadId;
        }

        public void RunOnMainThread(Action x_action, bool x_wait = true)
        {
            RunOnMainThread<object>(() => { x_action(); return null; }, x_wait);
        }

        public T RunOnMainThread<T>(Func<T> x_func, bool x_wait = true)
        {
            if (Thread.CurrentThread.ManagedThreadId == m_threadId)
                return x_func();
            if (!x_wait)
            {
                m_invoke(() => x_func());
                return default(T);
            }
            T l_result = default(T);
            Exception l_error = null;
            using (var l_done = new ManualResetEventSlim())
            {
                m_invoke(() =>
                {
                    try { l_result = x_func(); }
                    catch (Exception l_ex) { l_error = l_ex; }
                    finally { l_done.Set(); }
                });
                l_done.Wait();
            }
            if (l_error != null)
                throw new TargetInvocationException(l_error.Message, l_error);
            return l_result;
        }
    }

    public static class Utils
    {
        public class AppAssemblyInfoId
        {
            public string Version;
        }

        public static AppAssemblyInfoId GetAppAssemblyInfo(string x_path)
        {
            return new AppAssemblyInfoId { Version = AssemblyName.GetAssemblyName(x_path).Version.ToString() };
        }

        public static string GetLibAssemblyVersion(ref int x_build)
        {
            var l_version = typeof(Utils).Assembly.GetName().Version;
            x_build = l_version.Build;
            return l_version.ToString();
        }
    }

    public interface ILibSettings
    {
        BoardLibSettings BoardLibSettings { get; }
        string GetLastDirectory(DirectoryCategory x_category);
        void SetLastDirectory(DirectoryCategory x_category, string x_directory);
    }

    /// <summary>
    /// The library's part of app-settings.json.
    /// </summary>
    public class BoardLibSettings
    {
        public class SocketServer
        {
            public bool StartSocketServer;
            public int Port;
        }

        public class EthernetSettings
        {
            public bool Enabled;
        }

        public class ConfigurationSettings
        {
            public SocketServer SocketServer;
            public bool DefaultConfigExtXML;
            public EthernetSettings BoardOnEthernet = new EthernetSettings();
            public bool SkipSanityCheck;
            public int[] BlockSend1Send2SleepMs = new int[0];
        }

        public class BoardIdSettings
        {
            public bool AutoBoardId;
            public bool BroadcastEn;
            public byte Default;
        }

        public class ReadoutSettings
        {
            public bool MonitoringQueue;
        }

        public ConfigurationSettings Configuration = new ConfigurationSettings();
        public BoardIdSettings BoardId = new BoardIdSettings();
        public ReadoutSettings Readout = new ReadoutSettings();
    }

    /// <summary>
    /// The application's part of app-settings.json: applications derive from it.
    /// </summary>
    public class BaseAppSettings
    {
        public class Board
        {
            public bool AbsoluteChannelIndex;
        }

        public class PlotColorsSettings
        {
            public AmplHistoPlot.Color[] Colors = new AmplHistoPlot.Color[0];
        }

        public class DataProcessing
        {
            public PlotColorsSettings PlotColors = new PlotColorsSettings();
            public string CsvSeparator = ";";
            public ulong NbMaxWordConv;
        }

        public class Debug
        {
            public bool TabVisible;
        }
    }

    /// <summary>
    /// app-settings.json, made from the defaults file when missing.
    /// </summary>
    public class Settings<T> : ILibSettings where T : new()
    {
        class FileContent
        {
            public BoardLibSettings BoardLibSettings = new BoardLibSettings();
            public T AppSettings = new T();
        }

        readonly FileContent m_content;
        readonly Dictionary<DirectoryCategory, string> m_lastDirectories = new Dictionary<DirectoryCategory, string>();

        public Settings(string x_settingsFile, string x_defaultsFile)
        {
            if (!File.Exists(x_settingsFile))
            {
                if (!File.Exists(x_defaultsFile))
                    throw new Exception("Settings can't be created", new FileNotFoundException($"The default settings file '{x_defaultsFile}' is missing"));
                File.Copy(x_defaultsFile, x_settingsFile);
            }
            m_content = JsonConvert.DeserializeObject<FileContent>(File.ReadAllText(x_settingsFile)) ?? new FileContent();
        }

        public BoardLibSettings BoardLibSettings { get { return m_content.BoardLibSettings; } }

        public T AppSettings { get { return m_content.AppSettings; } }

        public string GetLastDirectory(DirectoryCategory x_category)
        {
            return m_lastDirectories.TryGetValue(x_category, out var l_dir) ? l_dir : null;
        }

        public void SetLastDirectory(DirectoryCategory x_category, string x_directory)
        {
            m_lastDirectories[x_category] = x_directory;
        }
    }
}
