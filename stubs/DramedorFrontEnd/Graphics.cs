// Stand-in for the maker's DramedorFrontEnd library (DramedorFrontEnd.Graphics): the application interface,
// splash, Board and Debug tabs, the library menus (File, Util, Help) and the script socket server (GTK# 2).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using DramedorFrontEnd.Board;
using DramedorFrontEnd.Config;
using DramedorFrontEnd.GuiTools;
using DramedorFrontEnd.Tools;
using Gtk;
using UFE_DramedorFrontEnd.Scripting;

namespace DramedorFrontEnd.Graphics
{
    public interface IGuiApplication
    {
        BoardLink Link { get; }
        string DaqFilename { get; set; }
        ILibSettings LibSettings { get; }
        string ConfigFilename { get; set; }
        UFE_BaseSynchronization AppScriptingObject { get; }
        Utils.AppAssemblyInfoId AppAssemblyInfo { get; }
        string LibAssemblyVersion(out int x_build);
        Gdk.Pixbuf DramedorLogo { get; }
    }

    public class StartWindow : Window
    {
        public StartWindow() : base(WindowType.Toplevel)
        {
            Title = "Starting";
            Decorated = false;
            WindowPosition = WindowPosition.Center;
            var l_box = new VBox(false, 6) { BorderWidth = 20 };
            l_box.PackStart(new Image(BoardTab.LibImageDramedor), false, false, 0);
            l_box.PackStart(new Label("Loading the board front end..."), false, false, 0);
            Add(l_box);
            l_box.ShowAll();
        }
    }

    public class BoardTab : VBox
    {
        /// <summary>
        /// Blank placeholder art made in code (the maker's icons and logos are not here).
        /// </summary>
        static Gdk.Pixbuf Placeholder(int x_width, int x_height, uint x_rgba)
        {
            var l_pixbuf = new Gdk.Pixbuf(Gdk.Colorspace.Rgb, true, 8, x_width, x_height);
            l_pixbuf.Fill(x_rgba);
            return l_pixbuf;
        }

        public static Gdk.Pixbuf LibIcon { get; } = Placeholder(32, 32, 0x4060A0FF);
        public static Gdk.Pixbuf LibImageUsb { get; } = Placeholder(80, 30, 0x30A040FF);
        public static Gdk.Pixbuf LibImageDramedor { get; } = Placeholder(120, 60, 0x808080FF);

        readonly Entry m_daqFile = new Entry { WidthChars = 50 };
        readonly CheckButton m_autoBoardId = new CheckButton("Auto board id");
        readonly Button m_connect = new Button("Connect");
        readonly Button m_startDaq = new Button("Start DAQ");
        readonly Button m_stopDaq = new Button("Stop DAQ");
        readonly Label m_firmware = new Label("Not connected") { Xalign = 0 };

        public event Action<string> OnMismatchFwVersionDetected;
        public event Action<bool> OnDaqBlink;

        public BoardTab() : base(false, 6)
        {
            BorderWidth = 6;
            var l_buttons = new HBox(false, 6);
            foreach (var l_button in new Widget[] { m_connect, m_startDaq, m_stopDaq, m_autoBoardId })
                l_buttons.PackStart(l_button, false, false, 0);
            PackStart(l_buttons, false, false, 0);
            PackStart(m_firmware, false, false, 0);
            var l_file = new HBox(false, 6);
            l_file.PackStart(new Label("DAQ file:"), false, false, 0);
            l_file.PackStart(m_daqFile, true, true, 0);
            PackStart(l_file, false, false, 0);
            PackStart(VboxApplication, false, false, 0);
            SetGuiEnable(GuiEnable.Init);
        }

        public VBox VboxApplication { get; } = new VBox(false, 4);

        public bool AutoBoardIdEnabled
        {
            get { return m_autoBoardId.Active; }
            set { m_autoBoardId.Active = value; }
        }

        public string DaqFilename
        {
            get { return m_daqFile.Text; }
            set { m_daqFile.Text = value ?? ""; }
        }

        public void Initialize(BoardLink x_link, ILibSettings x_settings, string x_daqName)
        {
            DaqFilename = string.IsNullOrEmpty(x_daqName) ? System.IO.Path.Combine(x_settings.GetLastDirectory(DirectoryCategory.Daq) ?? Environment.CurrentDirectory, "acquisition.daq") : x_daqName;
            m_connect.Clicked += (o, e) => x_link.Connect();
            m_startDaq.Clicked += (o, e) => x_link.StartDaq(DaqFilename);
            m_stopDaq.Clicked += (o, e) => x_link.StopDaq();
            x_link.OnFirmwareVersionGot += (x_version, x_warning) => x_link.MainThread.RunOnMainThread(() =>
            {
                m_firmware.Text = "Firmware version: " + x_version;
                OnMismatchFwVersionDetected?.Invoke(x_warning);
            });
            x_link.OnDaqBlink += x_on => x_link.MainThread.RunOnMainThread(() => OnDaqBlink?.Invoke(x_on), false);
        }

        public void SetGuiEnable(GuiEnable x_en)
        {
            m_connect.Sensitive = x_en == GuiEnable.Init || x_en == GuiEnable.Connected;
            m_startDaq.Sensitive = x_en == GuiEnable.Connected;
            m_stopDaq.Sensitive = x_en == GuiEnable.Started;
        }
    }

    public class DebugTab : VBox
    {
        readonly TextView m_log = new TextView { Editable = false };

        public DebugTab() : base(false, 4)
        {
            var l_scroll = new ScrolledWindow();
            l_scroll.Add(m_log);
            PackStart(l_scroll, true, true, 0);
        }

        public void Initialize(BoardLink x_link)
        {
            x_link.OnLog += x_text => x_link.MainThread.RunOnMainThread(() =>
            {
                var l_end = m_log.Buffer.EndIter;
                m_log.Buffer.Insert(ref l_end, x_text + "\n");
            }, false);
        }
    }

    /// <summary>
    /// The library's menus: File (configuration files, socket server), Util and Help.
    /// </summary>
    public abstract class LibMenu
    {
        protected readonly IGuiApplication m_guiApp;
        readonly AccelGroup m_accelGroup;
        readonly ConfigFileExtension m_extension;
        Menu m_fileMenu;
        protected Menu m_utilMenu;
        CheckMenuItem m_socketItem;
        SocketServer m_server;

        protected LibMenu(IGuiApplication x_guiApp, AccelGroup x_accelGroup, ConfigFileExtension x_extension)
        {
            m_guiApp = x_guiApp;
            m_accelGroup = x_accelGroup;
            m_extension = x_extension;
        }

        public event Action<string, DataTreeRoot> ConfigLoaded;
        public event Action<string> ConfigSaved;
        public bool FileChanged { get; set; }

        string[] Filter { get { return m_extension == ConfigFileExtension.Xml ? new[] { "XML configuration", "*.xml" } : new[] { "JSON configuration", "*.json" }; } }

        public MenuItem CreateFileMenu(bool x_socketServer)
        {
            m_fileMenu = GuiMenu.AddSubMenu("File", out var l_item);
            GuiMenu.AddMenuItem(m_fileMenu, "Load configuration...", () =>
            {
                var l_file = GuiHelpers.PickFileToRead("Load configuration", Filter, null, null, m_guiApp.LibSettings.GetLastDirectory(DirectoryCategory.Config));
                if (l_file != null)
                    LoadConfiguration(l_file);
            });
            var l_save = GuiMenu.AddMenuItem(m_fileMenu, "Save configuration", () =>
            {
                if (string.IsNullOrEmpty(m_guiApp.ConfigFilename))
                    SaveAs();
                else SaveConfiguration(m_guiApp.ConfigFilename);
            });
            l_save.AddAccelerator("activate", m_accelGroup, (uint)Gdk.Key.s, Gdk.ModifierType.ControlMask, AccelFlags.Visible);
            GuiMenu.AddMenuItem(m_fileMenu, "Save configuration as...", SaveAs);
            if (x_socketServer)
            {
                GuiMenu.AddMenuSeparator(m_fileMenu);
                m_socketItem = new CheckMenuItem("Socket Server");
                m_socketItem.Toggled += (o, e) => OnSocketServer(m_socketItem.Active);
                m_fileMenu.Append(m_socketItem);
            }
            return l_item;
        }

        void SaveAs()
        {
            var l_file = GuiHelpers.PickFile("Save configuration as", FileChooserAction.Save, Filter, m_guiApp.ConfigFilename, null, m_guiApp.LibSettings.GetLastDirectory(DirectoryCategory.Config));
            if (l_file == null)
                return;
            if (string.IsNullOrEmpty(Path.GetExtension(l_file)))
                l_file += m_extension == ConfigFileExtension.Xml ? ".xml" : ".json";
            SaveConfiguration(l_file);
        }

        /// <summary>
        /// Writes every value of the link's tree (JSON or XML by extension) and raises ConfigSaved.
        /// </summary>
        public void SaveConfiguration(string x_file)
        {
            try
            {
                m_guiApp.Link.DataTree.Save(x_file);
            }
            catch (Exception l_ex)
            {
                m_guiApp.Link.UserInput.Show(l_ex.Message, "Configuration save error", MessageSeverity.Error);
                return;
            }
            m_guiApp.LibSettings.SetLastDirectory(DirectoryCategory.Config, Path.GetDirectoryName(Path.GetFullPath(x_file)));
            FileChanged = false;
            ConfigSaved?.Invoke(x_file);
        }

        /// <summary>
        /// Reads a configuration file into a new tree of the same description and raises ConfigLoaded.
        /// </summary>
        public void LoadConfiguration(string x_file)
        {
            DataTreeRoot l_tree;
            try
            {
                l_tree = DataTreeRoot.Load(x_file, m_guiApp.Link.DataTree.Desc);
            }
            catch (Exception l_ex)
            {
                m_guiApp.Link.UserInput.Show(l_ex.Message, "Configuration load error", MessageSeverity.Error);
                return;
            }
            m_guiApp.LibSettings.SetLastDirectory(DirectoryCategory.Config, Path.GetDirectoryName(Path.GetFullPath(x_file)));
            FileChanged = false;
            ConfigLoaded?.Invoke(x_file, l_tree);
        }

        public virtual MenuItem CreateUtilMenu()
        {
            m_utilMenu = GuiMenu.AddSubMenu("Util", out var l_item);
            return l_item;
        }

        public MenuItem CreateHelpMenu()
        {
            var l_menu = GuiMenu.AddSubMenu("Help", out var l_item);
            GuiMenu.AddMenuItem(l_menu, "About", () =>
            {
                using (var l_about = new AboutDialog())
                {
                    l_about.ProgramName = m_guiApp.Link?.DataTree.Desc.ApplicationTitle ?? "GPIO board";
                    l_about.Version = m_guiApp.AppAssemblyInfo.Version;
                    l_about.Comments = "Board library version " + m_guiApp.LibAssemblyVersion(out int l_build) + $" ({l_build})";
                    l_about.Logo = m_guiApp.DramedorLogo;
                    l_about.Run();
                    l_about.Destroy();
                }
            });
            return l_item;
        }

        public bool CheckQuit()
        {
            if (!FileChanged || m_guiApp.Link == null)
                return true;
            return m_guiApp.Link.UserInput.Show("The configuration has been modified and not saved. Quit anyway?", "Quit", UserInputChoices.YesNo, UserInputResponse.No, MessageSeverity.Warning) == UserInputResponse.Yes;
        }

        /// <summary>
        /// Starts or stops the socket server on 127.0.0.1 and the settings' port.
        /// </summary>
        public void OnSocketServer(bool x_start)
        {
            if (x_start && m_server == null)
            {
                try
                {
                    m_server = new SocketServer(m_guiApp.AppScriptingObject, m_guiApp.LibSettings.BoardLibSettings.Configuration.SocketServer.Port);
                }
                catch (Exception l_ex)
                {
                    m_guiApp.Link?.UserInput.Show(l_ex.Message, "Socket Server", MessageSeverity.Error);
                }
            }
            else if (!x_start && m_server != null)
            {
                m_server.Stop();
                m_server = null;
            }
            if (m_socketItem != null && m_socketItem.Active != (m_server != null))
                m_socketItem.Active = m_server != null;
        }

        public virtual void SetGuiEnable(GuiEnable x_en)
        {
            m_fileMenu.Sensitive = x_en != GuiEnable.Busy;
            m_utilMenu.Sensitive = x_en == GuiEnable.Connected;
        }
    }

    public class USBLibMenu : LibMenu
    {
        public USBLibMenu(IGuiApplication x_guiApp, AccelGroup x_accelGroup, ConfigFileExtension x_extension)
            : base(x_guiApp, x_accelGroup, x_extension) { }

        public override MenuItem CreateUtilMenu()
        {
            var l_item = base.CreateUtilMenu();
            GuiMenu.AddMenuItem(m_utilMenu, "Upgrade FX3 firmware...", () =>
            {
                var l_file = GuiHelpers.PickFileToRead("Choose FX3 firmware image", new[] { "FX3 image", "*.img" }, null, null, m_guiApp.LibSettings.GetLastDirectory(DirectoryCategory.Firmware));
                if (l_file == null)
                    return;
                m_guiApp.LibSettings.SetLastDirectory(DirectoryCategory.Firmware, Path.GetDirectoryName(l_file));
                ((USBBoardLink)m_guiApp.Link).UpgradeFx3(l_file);
            });
            return l_item;
        }
    }

    public class EthLibMenu : LibMenu
    {
        public EthLibMenu(IGuiApplication x_guiApp, AccelGroup x_accelGroup, ConfigFileExtension x_extension)
            : base(x_guiApp, x_accelGroup, x_extension) { }
    }

    /// <summary>
    /// One command a line, "Method arg1 arg2 ...", answered by one line: the result or "ERROR: message".
    /// </summary>
    class SocketServer
    {
        readonly object m_target;
        readonly TcpListener m_listener;

        public SocketServer(object x_target, int x_port)
        {
            m_target = x_target;
            m_listener = new TcpListener(IPAddress.Loopback, x_port);
            m_listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "Socket server" }.Start();
        }

        public void Stop()
        {
            m_listener.Stop();
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    var l_client = m_listener.AcceptTcpClient();
                    new Thread(() => Serve(l_client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        void Serve(TcpClient x_client)
        {
            using (x_client)
            using (var l_reader = new StreamReader(x_client.GetStream()))
            using (var l_writer = new StreamWriter(x_client.GetStream()) { AutoFlush = true, NewLine = "\n" })
            {
                try
                {
                    string l_line;
                    while ((l_line = l_reader.ReadLine()) != null)
                        if (l_line.Trim().Length > 0)
                            l_writer.WriteLine(Execute(l_line));
                }
                catch (IOException)
                {
                    // the client went away
                }
            }
        }

        internal string Execute(string x_line)
        {
            var l_words = x_line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var l_method = m_target?.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(x_m => x_m.Name == l_words[0] && x_m.GetCustomAttributes(true).Any(x_a => x_a.GetType().Name.StartsWith("VisibleFromSocket")));
            if (l_method == null)
                return $"ERROR: '{l_words[0]}' is not a method callable from the socket";
            var l_parameters = l_method.GetParameters();
            if (l_words.Length - 1 > l_parameters.Length)
                return $"ERROR: '{l_words[0]}' takes at most {l_parameters.Length} arguments";
            var l_args = new object[l_parameters.Length];
            try
            {
                for (int l_i = 0; l_i < l_parameters.Length; l_i++)
                {
                    if (l_i + 1 < l_words.Length)
                        l_args[l_i] = Convert.ChangeType(l_words[l_i + 1], l_parameters[l_i].ParameterType, System.Globalization.CultureInfo.InvariantCulture);
                    else if (l_parameters[l_i].IsOptional)
                        l_args[l_i] = l_parameters[l_i].DefaultValue;
                    else
                        return $"ERROR: missing argument '{l_parameters[l_i].Name}'";
                }
                var l_result = l_method.Invoke(m_target, l_args);
                return l_method.ReturnType == typeof(void) ? "OK" : Convert.ToString(l_result, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception l_ex)
            {
                return "ERROR: " + (l_ex is TargetInvocationException && l_ex.InnerException != null ? l_ex.InnerException.Message : l_ex.Message);
            }
        }
    }
}
