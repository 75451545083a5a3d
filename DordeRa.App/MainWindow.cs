/*
 * Builds and runs the application's main GTK window: it loads the JSON app settings and the
 * configuration description, creates either a USB or an Ethernet board link, and generates one
 * notebook tab per description root. The constructor runs a fixed sequence of steps, each wrapped
 * so that a failure shows a message and stops the remaining steps, leaving a partly built window.
 * `ShowDefaultDataTree` rebuilds the notebook, the data tree and `Link` together, and wires link
 * and tab events back to the status widgets. Background callbacks reach the widgets through the
 * `MainThread` wrapper, which queues work on the GTK main loop.
 */
using System;
using System.IO;
using System.Linq;
using System.Resources;
using System.Reflection;
using Gtk;
using Gdk;
using GLib;
using Mono.Unix;
using Mono.Unix.Native;
using DramedorFrontEnd.Config;
using DramedorFrontEnd.GuiTools;
using UFE_DramedorFrontEnd.Protocol;
using DramedorFrontEnd.Tools;
using DramedorFrontEnd.Board;
using UFE_DramedorFrontEnd.Scripting;
using DramedorFrontEnd.Graphics;
using UFE_DramedorFrontEnd.USB;
using UFE_DramedorFrontEnd.Ethernet;
using DordeRa.LibGraphics;
using DordeRa.LibScripting;
using DordeRa.App;

public class MainWindow: Gtk.Window, IGuiApplication
{
    /// <summary>
    /// Description file passed to `JsonConverter.LoadConfigDescTree`; its root supplies the
    /// application title and the GUI roots that become notebook tabs.
    /// </summary>
    private const string m_descFilename = "config-desc.json";          // json GUI description file
    private const string m_settingsFilename = "app-settings.json";     // json App settings file
    /// <summary>
    /// Given to the `Settings` constructor together with `m_settingsFilename`; the Socket Server
    /// warning below points users to the defaults file as the source for missing sections.
    /// </summary>
    private const string m_settingsDefaultFilename = "app-settings-defaults.json";     // json App settings file

    // Menus
    private LibMenu m_libMenu;
    /// <summary>
    /// Stays null if reading the settings fails, which is why `OnDeleteEvent` checks it before
    /// using it.
    /// </summary>
    private DordeRa.LibScripting.Settings m_appSettings;

    // LibGraphics embedded module
    private LibGraphics m_libGraphics;
    /// <summary>
    /// Receives the shared `LibGraphics` instance, so the App menu and the conversion progress
    /// callbacks act on the same object.
    /// </summary>
    private AppMenu m_appMenu;

    // LibProgress Bar
    private uint m_conversionTimer = 0;

    // LibScripting embedded module
    private UFE_BaseSynchronization m_appScripting;

    // Widgets
    private Gtk.UIManager UIManager;
    /// <summary>
    /// Widget fields are created in `Build`; `boardTab` and `label1` are replaced later when
    /// `ShowDefaultDataTree` rebuilds the notebook.
    /// </summary>
    private Gtk.VBox vbox1;
    private Gtk.MenuBar menubar;
    private Gtk.HBox hbox8;
    private Gtk.Fixed fixed2;
    private Gtk.Label lblAppTitle;
    private Gtk.Label lblVersion;
    private Gtk.HBox hbox1;
    private Gtk.Image imageDramedor;
    private Gtk.Fixed fixed1;
    private Gtk.Image imageUSB;
    private Gtk.VBox vbox5;
    private Gtk.Label lblConfigFile;
    private Gtk.Label lblConfigDataFilename;
    private Gtk.Label lblWarning;
    private Gtk.Label lblProgress;
    private Gtk.HBox hbox13;
    private Gtk.ProgressBar progressBar;
    private Gtk.Button butProgressCancel;
    private Gtk.ScrolledWindow scrolledwindow1;
    private Gtk.Notebook notebook;
    private BoardTab boardTab;
    private Gtk.Label label1;

    /// <summary>
    /// Set from the `SocketServer` settings section during menu creation; it stays false when that
    /// section is missing.
    /// </summary>
    public bool StartSocketServer { get; private set; }

    /// <summary>
    /// Holds either a `USBBoardLink` or an `EthBoardLink`, depending on `BoardOnEthernet.Enabled`;
    /// it is replaced on each `ShowDefaultDataTree` and set to null on quit.
    /// </summary>
    public BoardLink Link { get; private set; }

    public UFE_BaseSynchronization AppScriptingObject { get { return m_appScripting; } }
    public ILibSettings LibSettings { get { return m_appSettings.LibSettings; } }
    public string ConfigFilename { get; set; } = string.Empty;

    /// <summary>
    /// Reads and writes go to whatever `boardTab` is current, so the value does not survive a board
    /// tab rebuild unless it is copied first.
    /// </summary>
    public string DaqFilename {
        get { return boardTab.DaqFilename; }
        set { boardTab.DaqFilename = value; }
    }

    public Gdk.Pixbuf DramedorLogo { get { return imageDramedor.Pixbuf; } }

    /// <summary>
    /// A getter-only property; the constructor assigns null to it.
    /// </summary>
    public Action<bool> AppMonitoring { get; }
    public Utils.AppAssemblyInfoId AppAssemblyInfo { get { return Utils.GetAppAssemblyInfo(Assembly.GetExecutingAssembly().Location); } }

    /// <summary>
    /// Initialises the out value to zero and then passes it by reference to
    /// `Utils.GetLibAssemblyVersion`, which may overwrite it; the returned string comes from that
    /// call.
    /// </summary>
    public string LibAssemblyVersion(out int x_latestSvnReleased)
    {
        x_latestSvnReleased = 0;
        return Utils.GetLibAssemblyVersion(ref x_latestSvnReleased);
    }

	/// <summary>
	/// The steps run in order: build widgets, install exception handlers, read settings, create
	/// menus, load the description, then build the tabs. Each step checks `l_continue` so that
	/// later steps never run on missing settings or a missing description.
	/// </summary>
	public MainWindow (Gtk.Window x_startWindow): base (Gtk.WindowType.Toplevel)
    {
        Build();

        // Assign default icon (window top left corner)
        this.Icon = BoardTab.LibIcon;

        // Display USB daq image
        imageUSB.Pixbuf = BoardTab.LibImageUsb;
        imageDramedor.Pixbuf = BoardTab.LibImageDramedor;

        // Wraps `Application.Invoke`, which queues the action on the GTK main loop, so that
        // callbacks from other threads can safely touch widgets.
        var l_mainThread = new MainThread((System.Action l_action) =>
        {
            Application.Invoke(delegate {
                l_action();
            });
        });
        // The message box gets the same main-thread handle, so dialogs requested off the UI thread
        // are also marshalled onto the main loop.
        FlexibleMessageBox.MainThreadHandle = l_mainThread;
        var l_userInput = new UserInput((string x_text, string x_title, UserInputChoices x_buttons) => {
            return FlexibleMessageBox.Show(x_text, x_title, x_buttons);
        });

        // Catch unhandled exceptions
        AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
        {
            l_userInput.ShowAlways(e.ExceptionObject as Exception, "An exception occurred", UserInputChoices.Ok);
            Environment.Exit(1);
        };
        // GLib callback exceptions are shown without exiting, because `ExitApplication = false`
        // keeps the application running.
        GLib.ExceptionManager.UnhandledException += (GLib.UnhandledExceptionArgs args) =>
        {
            args.ExitApplication = false;
            l_userInput.ShowAlways(args.ExceptionObject as Exception, "An exception occurred", UserInputChoices.Ok);
        };

        m_appScripting = new LibScripting();

        // reads the application settings
        var l_continue = true;
        // Runs one step. Any exception that escapes the step's own handling hides the notebook and
        // the start window, shows the error with the step name (for example "An error occurred
        // while creating menus!"), and clears `l_continue`.
        Action<System.Action, string> actionShowMessage = (System.Action x_action, string x_msg) =>
        {
            try
            {
                x_action();
            }
            catch (Exception e)
            {
                this.notebook.Hide();
                x_startWindow.Hide();

                l_userInput.ShowAlways(e, $"An error occurred while {x_msg}!", UserInputChoices.Ok);
                l_continue = false;
            }
        };
        // The inner catch reports the inner exception's message when there is one; otherwise it
        // treats the failure as a JSON syntax error in the settings file.
        actionShowMessage(() =>
        {
            try
            {
                m_appSettings = new DordeRa.LibScripting.Settings(m_settingsFilename, m_settingsDefaultFilename);
            }
            catch (Exception e)
            {
                x_startWindow.Hide();
                if (e.InnerException != null)
                    l_userInput.Show(e.InnerException.Message, "app-settings Reading Error", MessageSeverity.Error);
                else l_userInput.Show("JSON syntax error : " + e.Message, "app-settings Reading Error", MessageSeverity.Error);
                l_continue = false;
            }
        }
        , "reading the application settings");

        if(!l_continue)
            return;

        // True only when the `SocketServer` section exists; it is passed to `CreateFileMenu` to
        // tell it whether the socket server feature is available.
        var l_socketServer = false;

        StartSocketServer = false;
        actionShowMessage(() =>
        {
            // A single accelerator group is added to the window and shared with the library menu,
            // so the menu shortcuts work in this window.
            var l_accelGroup = new Gtk.AccelGroup();
            this.AddAccelGroup(l_accelGroup);

            // Start socket srver?
            if (m_appSettings.LibSettings.BoardLibSettings.Configuration.SocketServer != null)
            {
                StartSocketServer = m_appSettings.LibSettings.BoardLibSettings.Configuration.SocketServer.StartSocketServer;
                l_socketServer = true;
            }
            else
            {
                x_startWindow.Hide();
                l_userInput.Show("Socket Server will be disabled since 'SocketServer' section is not present in 'app-settings.json':\nCopy this section from 'app-settings-default.json' into your 'app-settings.json' file to enable the feature"
                    , "app-settings Reading Error", MessageSeverity.Error);
                // Fills in an empty `SocketServer` section, so later code that reads this section
                // does not find it null.
                m_appSettings.LibSettings.BoardLibSettings.Configuration.SocketServer = new BoardLibSettings.SocketServer();
            }

            // The default file type for configuration files is XML when `DefaultConfigExtXML` is
            // set and JSON otherwise; the same Ethernet flag that picks the link type also picks
            // the menu class.
            var l_extension = m_appSettings.LibSettings.BoardLibSettings.Configuration.DefaultConfigExtXML ? ConfigFileExtension.Xml : ConfigFileExtension.Json;
            if (!m_appSettings.LibSettings.BoardLibSettings.Configuration.BoardOnEthernet.Enabled)
                 m_libMenu = new USBLibMenu(this, l_accelGroup, l_extension);
            else m_libMenu = new EthLibMenu(this, l_accelGroup, l_extension);
            {
                int l_latestSvnReleased = 0;
                LibAssemblyVersion(out l_latestSvnReleased);
                // For example, version 1.2.3 with a latest value of 456 shows as "Version:
                // 1.2.3(456)".
                lblVersion.Text = "Version: " + AppAssemblyInfo.Version + string.Format("({0})", l_latestSvnReleased);
            }

            // The change handler is detached while the loaded tree is copied, so the copy does not
            // mark the file as modified. The `finally` block reattaches it and shows the new file
            // name as unmodified, even if `CopyFrom` throws.
            m_libMenu.ConfigLoaded += (x_configFilename, x_dataTree) => {
                this.Link.DataTree.ValueChanged -= OnDataTreeValueChanged;
                try
                {
                    this.Link.DataTree.CopyFrom(x_dataTree);
                }
                finally
                {
                    this.Link.DataTree.ValueChanged += OnDataTreeValueChanged;
                    UpdateFileName(x_configFilename);
                }
            };
            m_libMenu.ConfigSaved += (x_filename) => {
                UpdateFileName(x_filename);
            };

            butProgressCancel.Visible = false;
            // Menus appear in the order they are added: File, Util, App, then Help.
            this.menubar.Add(m_libMenu.CreateFileMenu(l_socketServer));
            this.menubar.Add(m_libMenu.CreateUtilMenu());

            m_libGraphics = new LibGraphics(l_userInput);

            m_appMenu = new AppMenu(this, m_appSettings, m_libGraphics);
            // `OnConversionStartEnd` becomes the App menu's progress callback; it drives the
            // progress label, bar, cancel button and polling timer.
            this.menubar.Add(m_appMenu.CreateAppMenu(l_mainThread, OnConversionStartEnd));

            butProgressCancel.Visible = false;

            // The cancel handler is attached only if `LibGraphics` provides a cancel action when
            // this code runs; the handler also tolerates `m_libGraphics` being null.
            if (m_libGraphics.OnConversionCancel != null)
                butProgressCancel.Clicked += (object sender, EventArgs e) => {
                    m_libGraphics?.OnConversionCancel();
                };

            this.menubar.Add(m_libMenu.CreateHelpMenu());
            this.menubar.ShowAll();

        }, "creating menus");

        if (!l_continue)
            return;

        AppMonitoring = null;

        // Reads Description File
        DescTreeRoot l_descTree = null;
        actionShowMessage(() =>
        {
            try
            {
                // The `SkipSanityCheck` flag and the Ethernet flag are passed to the loader along
                // with the file name.
                l_descTree = JsonConverter.LoadConfigDescTree(m_descFilename, m_appSettings.LibSettings.BoardLibSettings.Configuration.SkipSanityCheck,
                    m_appSettings.LibSettings.BoardLibSettings.Configuration.BoardOnEthernet.Enabled);
            }
            catch (Exception e)
            {
                x_startWindow.Hide();
                if (e.InnerException != null)
                    l_userInput.Show(e.InnerException.Message, "config-desc.json Reading Error", MessageSeverity.Error);
                else l_userInput.Show("JSON syntax error : " + e.Message, "config-desc.json Reading Error", MessageSeverity.Error);
                l_continue = false;
            }
        }, "reading the configuration description file");

        if (!l_continue)
            return;

        // Builds the link and all tabs from the description; errors are reported under the
        // "ShowDefaultDataTree Error" title.
        actionShowMessage(() =>
        {
            try
            {
                ShowDefaultDataTree(l_descTree, l_mainThread, l_userInput);
            }
            catch (Exception e)
            {
                x_startWindow.Hide();
                if (e.InnerException != null)
                    l_userInput.Show(e.InnerException.Message, "ShowDefaultDataTree Error", MessageSeverity.Error);
                else l_userInput.Show(e.Message, "ShowDefaultDataTree Error", MessageSeverity.Error);
                l_continue = false;
            }
        },
        "building GUI for configuration description");
    }

    /// <summary>
    /// Passes the start or stop request on to the library menu; it requires the menu-creation step
    /// of the constructor to have completed.
    /// </summary>
    public void ShowSocketServer(bool x_start)
    {
        m_libMenu.OnSocketServer(x_start);
    }

	/// <summary>
	/// Returning `RetVal = true` cancels the close. That happens when the library menu's
	/// `CheckQuit` refuses, for example because of unsaved changes. The null checks cover a
	/// constructor that stopped early.
	/// </summary>
	protected void OnDeleteEvent (object sender, DeleteEventArgs a)
    {
        if (m_libMenu != null)
            if (!m_libMenu.CheckQuit())
            {
                a.RetVal = true;
                return;
            }

        try
        {
            if (m_appSettings != null)
            {
                // The link is cast to the concrete type chosen by the same Ethernet flag that
                // created it. Any exception during disposal is ignored, so the application still
                // quits.
                if (!m_appSettings.LibSettings.BoardLibSettings.Configuration.BoardOnEthernet.Enabled)
                        ((USBBoardLink)Link)?.Dispose();
                else ((EthBoardLink)Link)?.Dispose();
            }
            Link = null;
        }
        catch
        {
        }
        a.RetVal = false;
        Application.Quit();
    }

    /// <summary>
    /// `x_changed` switches both the file name markup and the caption, for example to
    /// "Configuration File (modified) : ".
    /// </summary>
    void UpdateFileName(string x_fileName, bool x_changed = false)
	{
        ConfigFilename = x_fileName;
        lblConfigDataFilename.Markup = GuiHelpers.SetFileNameMarkup(x_fileName, x_changed);
        lblConfigFile.Text = x_changed ? "Configuration File (modified) : " : "Configuration File :";
    }

    /// <summary>
    /// Tears down every notebook page and rebuilds the data tree, the board tab, the link, one tab
    /// per GUI root and an optional Debug tab. Event wiring happens here, so each rebuild
    /// subscribes to the new objects.
    /// </summary>
    void ShowDefaultDataTree(DescTreeRoot x_descTree, MainThread x_mainThread, UserInput x_userInput)
    {
        // The DAQ file name is read before `boardTab` is replaced, because `DaqFilename` reads
        // from the current board tab; it is passed to the new tab's `Initialize` below.
        var l_daqName = DaqFilename;

        Link = null;
        boardTab = null;

        notebook.HideAll();
        // `ToArray` takes a copy of the children first, so destroying pages does not change the
        // collection while it is being looped over.
        foreach (var page in notebook.Children.ToArray())
            page.Destroy();

        UpdateFileName("");

        // regenerate data tree
        var dataTreeRoot = new DataTreeRoot(x_descTree);
        // Every value change in the new tree marks the configuration as modified through
        // `OnDataTreeValueChanged`.
        dataTreeRoot.ValueChanged += OnDataTreeValueChanged;
        if (!m_appSettings.LibSettings.BoardLibSettings.Configuration.BoardOnEthernet.Enabled)
            lblAppTitle.Markup = "<span font='14'><b>" + dataTreeRoot.Desc.ApplicationTitle + "</b></span><span font='12'> (USB link)</span>";
        else lblAppTitle.Markup = "<span font='14'><b>" + dataTreeRoot.Desc.ApplicationTitle + "</b></span><span font='12'> (Ethernet link)</span>";
        this.Title = dataTreeRoot.Desc.ApplicationTitle;

        boardTab = new BoardTab();
        {
            boardTab.OnMismatchFwVersionDetected += (x_mismatch) =>
            {
                // The warning label is visible only while the mismatch text is non-empty; an empty
                // string hides it.
                lblWarning.Visible = !string.IsNullOrEmpty(x_mismatch);
                lblWarning.Markup = "<span foreground=\"red\">" + x_mismatch + "</span>";
            };
            // The DAQ image is shown and hidden on each blink event, which makes it flash while
            // acquisition runs.
            boardTab.OnDaqBlink += (x_on) =>
            {
                imageUSB.Visible = x_on;
            };
            boardTab.Events = Gdk.EventMask.ButtonPressMask;
            boardTab.Name = "boardTab1";
            // The board tab's automatic board ID option starts from the `AutoBoardId` setting.
            boardTab.AutoBoardIdEnabled = m_appSettings.LibSettings.BoardLibSettings.BoardId.AutoBoardId;
            notebook.Add(boardTab);
            label1 = new Gtk.Label();
            label1.Name = "label1";
            label1.LabelProp = Mono.Unix.Catalog.GetString("Board");
            notebook.SetTabLabel(boardTab, label1);
        }
        // Protocol errors can arrive asynchronously, so the message box is run on the main thread.
        Action<string> l_protocolException = (string x_msg) => {
            x_mainThread.RunOnMainThread(() => {
                return x_userInput.Show(x_msg, "Error during Protocol communication (asynchronous CMD/ANS)", MessageSeverity.Error);
            });
        };

        // The same sleep value and the `BroadcastEn` setting are passed to whichever protocol the
        // factory creates.
        var l_sleep = m_appSettings.LibSettings.BoardLibSettings.Configuration.BlockSend1Send2SleepMs;
        // Reads the board tab's current choice each time it is called, so later changes take
        // effect; it returns false if there is no board tab.
        Func<bool> l_autoBoardIdEnabled = () => {
            return boardTab?.AutoBoardIdEnabled ?? false;
        };
        if (!m_appSettings.LibSettings.BoardLibSettings.Configuration.BoardOnEthernet.Enabled)
        {
            // The link gets a factory rather than a protocol object, so it builds the protocol
            // itself around its own USB device.
            Func<UFE_USB, UFE_USBProtocol> l_usbCreate = (UFE_USB x_usb) => { return new USBProtocol(x_usb, l_sleep, m_appSettings.LibSettings.BoardLibSettings.BoardId.BroadcastEn, l_protocolException); };
            Link = new USBBoardLink(dataTreeRoot, m_appSettings.LibSettings.BoardLibSettings, l_usbCreate
                , x_mainThread, x_userInput, l_autoBoardIdEnabled);
            ((USBBoardLink)Link).OnFx3UpgradeDone += OnFx3UpgradeDone;
            ((USBBoardLink)Link).OnFx3UpgradeStatus += OnFx3UpgradeStatus;
        }
        else
        {
            Func<UFE_UDPClient, UFE_EthProtocol> l_ethCreate = (UFE_UDPClient x_eth) => { return new EthProtocol(x_eth, l_sleep, m_appSettings.LibSettings.BoardLibSettings.BoardId.BroadcastEn, l_protocolException); };
            Link = new EthBoardLink(dataTreeRoot, m_appSettings.LibSettings.BoardLibSettings, l_ethCreate
                , x_mainThread, x_userInput, l_autoBoardIdEnabled);
        }

        // The DAQ image is hidden when acquisition ends, on the main thread.
        Link.OnDaqEnded += () => {
            x_mainThread.RunOnMainThread(() => { return imageUSB.Visible = false; });
        };

        // A single flag enables or disables the board tab, the library menu and the App menu
        // together.
        Link.OnGuiEnabled += (x_en) =>
        {
            x_mainThread.RunOnMainThread(() =>
            {
                boardTab.SetGuiEnable(x_en);
                m_libMenu.SetGuiEnable(x_en);
                m_appMenu.SetGuiEnable(x_en);
            });
        };

        // Containers are always horizontal; `ShowChannelAbsolute` is added as a flag only when
        // `AbsoluteChannelIndex` is set.
        var l_genOptions = GuiGenerator.GenerationOptions.HorizontalContainers;
        if (m_appSettings.AppSettings.Board.AbsoluteChannelIndex)
            l_genOptions |= GuiGenerator.GenerationOptions.ShowChannelAbsolute;

        foreach (var dataTree in dataTreeRoot.GuiRoots)
        {
            // A null array from the generated GUI configures everything; otherwise that one array
            // is wrapped in a one-element array and only it is configured, still with
            // `ConfigureMode.DaqAll`.
            var gui = GuiGenerator.GenerateForConfig(dataTree, (x_dataTreeArray) =>
            {
                if (x_dataTreeArray == null)
                    Link.BoardConfigure(ConfigureMode.DaqAll);
                else
                {
                    var dataTreeArrayAll = new DataTreeArray[] {
                        x_dataTreeArray
                    };
                    Link.BoardConfigure(ConfigureMode.DaqAll, dataTreeArrayAll);
                }

            }, (x_usr) => {
                Link.UpdateUserParameters(x_usr);
            }, l_genOptions);

            // A root for which no GUI is generated gets no tab.
            if (gui != null)
            {
                notebook.Add(gui);
                var tabLabel = new Label(dataTree.Name);
                notebook.SetTabLabel(gui, tabLabel);
            }
        }

        // This runs after the link and all tabs exist, because the board tab is bound to the new
        // `Link`.
        boardTab.Initialize(Link, this.LibSettings, l_daqName);

        // Initialize LibGraphics
        m_libGraphics.BuildAppBoardTab(this, boardTab.VboxApplication);

        // setup Scripting event before DAQ Start
        if (m_libGraphics.OnDaqBeforeStart != null)
        {
            // The handler is attached only if `LibGraphics` exposes a before-start action at this
            // point.
            Link.OnDaqBeforeStart += () =>
            {
                m_libGraphics.OnDaqBeforeStart();
            };
        }

        // daq image
        imageUSB.Pixbuf = imageUSB.Pixbuf.ScaleSimple(80, 30, Gdk.InterpType.Tiles);

        // With automatic board ID turned off, the link starts with the `Default` ID from the
        // settings.
        if (!m_appSettings.LibSettings.BoardLibSettings.BoardId.AutoBoardId)
            Link.SetBoardId(m_appSettings.LibSettings.BoardLibSettings.BoardId.Default);

        if (m_appSettings.AppSettings.Debug.TabVisible)
        {
            var debugTab = new DebugTab();
            debugTab.Initialize(Link);
            {
                debugTab.Events = Gdk.EventMask.ButtonPressMask;
                debugTab.Name = "debugTab1";
                this.notebook.Add(debugTab);
                var label = new Gtk.Label();
                label.Name = "label1";
                label.LabelProp = Mono.Unix.Catalog.GetString("Debug");
                this.notebook.SetTabLabel(debugTab, label);
            }
        }

        // Every tab label created in this method is a `Label`, so the `as` cast finds one for each
        // page and adds 3 pixels of horizontal padding.
        foreach (var child in notebook.Children)
            (notebook.GetTabLabel(child) as Label).SetPadding(3, 0);

        // final display window
        notebook.ShowAll();
    }

    /// <summary>
    /// Any change to a value marks the library menu's file as changed and relabels the current file
    /// as modified.
    /// </summary>
    void OnDataTreeValueChanged(DataTreeVar x_dataTreeVar, object x_previousValue)
    {
        m_libMenu.FileChanged = true;
        UpdateFileName(ConfigFilename, true);
    }

    void OnFx3UpgradeDone(string x_message)
    {
        Link.MainThread.RunOnMainThread(() =>
        {
            // The bar is filled to 100% while the message is shown, then hidden and reset to 0 for
            // the next upgrade.
            progressBar.Fraction = 1;
            Link.UserInput.Show(x_message, "FX3 upgrade", MessageSeverity.Information);
            lblProgress.Visible = false;
            progressBar.Visible = false;
            progressBar.Fraction = 0;
        });
    }

    void OnFx3UpgradeStatus(byte x_value, string x_message)
    {
        Link.MainThread.RunOnMainThread(() =>
        {
            lblProgress.Visible = true;
            progressBar.Visible = true;
            lblProgress.Text = string.Format("EEPROM programming: {0}", x_message);
            // `x_value` is a percentage; for example, 45 gives a fraction of 0.45.
            progressBar.Fraction = x_value / 100.0;
        });
    }

    void OnConversionStartEnd(bool x_end, string x_message)
    {
        Link.MainThread.RunOnMainThread(() =>
        {
            // The label stays visible while a conversion runs, or after it ends if there is a
            // message; ending with "" hides the label, bar and cancel button.
            lblProgress.Visible = !x_end || x_message != "";

            progressBar.Visible = !x_end;
            butProgressCancel.Visible = !x_end;

            if (x_end)
            {
                // Stops the polling timer started below, and sets the stored ID back to 0.
                Source.Remove(m_conversionTimer);
                m_conversionTimer = 0;
                progressBar.Fraction = 0;
                lblProgress.Text = x_message;
            }
            else
            {
                // Every 1000 ms the bar is updated from `LibScripting.ProgressValue`; returning
                // true keeps the timeout running until it is removed.
                m_conversionTimer = GLib.Timeout.Add(1000, () =>
                {
                    progressBar.Fraction = LibScripting.ProgressValue;
                    return true;
                });
                lblProgress.Text = "DAQ Conversion: " + x_message;
            }
        });
    }

    /// <summary>
    /// Creates the fixed widget tree: the window's vertical box holds the menu bar, the title line,
    /// the logo and status line, and the scrolled notebook, at positions 0 to 3.
    /// </summary>
    protected virtual void Build()
    {
        Stetic.Gui.Initialize(this);
        UIManager = new Gtk.UIManager();
        var l_actionGroup = new Gtk.ActionGroup("Default");
        UIManager.InsertActionGroup(l_actionGroup, 0);
        this.AddAccelGroup(UIManager.AccelGroup);
        this.Name = "MainWindow";
        this.Title = Mono.Unix.Catalog.GetString("MainWindow");
        this.WindowPosition = Gtk.WindowPosition.CenterOnParent;
        this.AllowShrink = true;
        this.DefaultWidth = 1200;
        this.DefaultHeight = 900;

        // Main vertical box
        vbox1 = new Gtk.VBox();
        vbox1.Name = "vbox1";
        vbox1.Spacing = 6;

        // Menu bar
        UIManager.AddUiFromString("<ui><menubar name='menubar'/></ui>");
        // The menu bar starts empty; the constructor fills it with menus.
        menubar = (Gtk.MenuBar)UIManager.GetWidget("/menubar");
        menubar.Name = "menubar";
        vbox1.Add(menubar);
        var l_menubarChild = (Gtk.Box.BoxChild)vbox1[menubar];
        l_menubarChild.Position = 0;
        l_menubarChild.Expand = false;
        l_menubarChild.Fill = false;

        // Title line
        hbox8 = new Gtk.HBox();
        hbox8.Name = "hbox8";
        hbox8.Spacing = 6;
        fixed2 = new Gtk.Fixed();
        fixed2.WidthRequest = 800;
        fixed2.Name = "fixed2";
        fixed2.HasWindow = false;
        lblAppTitle = new Gtk.Label();
        lblAppTitle.Name = "lblAppTitle";
        lblAppTitle.Xalign = 0f;
        lblAppTitle.LabelProp = Mono.Unix.Catalog.GetString("AppTitle");
        fixed2.Add(lblAppTitle);
        var l_appTitleChild = (Gtk.Fixed.FixedChild)fixed2[lblAppTitle];
        l_appTitleChild.X = 10;
        l_appTitleChild.Y = 8;
        hbox8.Add(fixed2);
        var l_fixed2Child = (Gtk.Box.BoxChild)hbox8[fixed2];
        l_fixed2Child.Position = 0;
        l_fixed2Child.Expand = false;
        l_fixed2Child.Fill = false;
        lblVersion = new Gtk.Label();
        lblVersion.Name = "lblVersion";
        lblVersion.Yalign = 1f;
        lblVersion.LabelProp = Mono.Unix.Catalog.GetString("Version");
        lblVersion.Justify = Gtk.Justification.Right;
        hbox8.Add(lblVersion);
        var l_versionChild = (Gtk.Box.BoxChild)hbox8[lblVersion];
        l_versionChild.Position = 1;
        l_versionChild.Expand = false;
        vbox1.Add(hbox8);
        var l_hbox8Child = (Gtk.Box.BoxChild)vbox1[hbox8];
        l_hbox8Child.Position = 1;
        l_hbox8Child.Expand = false;
        l_hbox8Child.Fill = false;

        // Logo, daq image and status line
        hbox1 = new Gtk.HBox();
        hbox1.Name = "hbox1";
        hbox1.Spacing = 6;
        hbox1.BorderWidth = 2;
        // The logo and DAQ images get their pixbufs in the constructor, right after `Build`.
        imageDramedor = new Gtk.Image();
        imageDramedor.Name = "imageDramedor";
        hbox1.Add(imageDramedor);
        var l_logoChild = (Gtk.Box.BoxChild)hbox1[imageDramedor];
        l_logoChild.Position = 0;
        l_logoChild.Expand = false;
        l_logoChild.Fill = false;
        fixed1 = new Gtk.Fixed();
        fixed1.WidthRequest = 80;
        fixed1.HeightRequest = 80;
        fixed1.Name = "fixed1";
        fixed1.HasWindow = false;
        imageUSB = new Gtk.Image();
        imageUSB.WidthRequest = 80;
        imageUSB.HeightRequest = 80;
        imageUSB.Name = "imageUSB";
        imageUSB.Xalign = 0f;
        imageUSB.Yalign = 0f;
        fixed1.Add(imageUSB);
        hbox1.Add(fixed1);
        var l_fixed1Child = (Gtk.Box.BoxChild)hbox1[fixed1];
        l_fixed1Child.Position = 1;
        l_fixed1Child.Expand = false;
        l_fixed1Child.Fill = false;

        vbox5 = new Gtk.VBox();
        vbox5.Name = "vbox5";
        vbox5.Spacing = 6;
        lblConfigFile = new Gtk.Label();
        lblConfigFile.Name = "lblConfigFile";
        lblConfigFile.Xalign = 0f;
        lblConfigFile.LabelProp = Mono.Unix.Catalog.GetString("Config File :");
        vbox5.Add(lblConfigFile);
        var l_configFileChild = (Gtk.Box.BoxChild)vbox5[lblConfigFile];
        l_configFileChild.Position = 0;
        l_configFileChild.Expand = false;
        l_configFileChild.Fill = false;
        lblConfigDataFilename = new Gtk.Label();
        lblConfigDataFilename.Name = "lblConfigDataFilename";
        lblConfigDataFilename.Xalign = 0f;
        lblConfigDataFilename.LabelProp = Mono.Unix.Catalog.GetString("FileName...");
        vbox5.Add(lblConfigDataFilename);
        var l_configDataFilenameChild = (Gtk.Box.BoxChild)vbox5[lblConfigDataFilename];
        l_configDataFilenameChild.Position = 1;
        l_configDataFilenameChild.Expand = false;
        l_configDataFilenameChild.Fill = false;
        lblWarning = new Gtk.Label();
        lblWarning.Name = "lblWarning";
        lblWarning.Xalign = 0f;
        lblWarning.LabelProp = Mono.Unix.Catalog.GetString("FW version warning...");
        vbox5.Add(lblWarning);
        var l_warningChild = (Gtk.Box.BoxChild)vbox5[lblWarning];
        l_warningChild.Position = 2;
        l_warningChild.Expand = false;
        l_warningChild.Fill = false;
        lblProgress = new Gtk.Label();
        lblProgress.Name = "lblProgress";
        lblProgress.Xalign = 0f;
        lblProgress.LabelProp = Mono.Unix.Catalog.GetString("CSV conversion :");
        vbox5.Add(lblProgress);
        var l_progressLabelChild = (Gtk.Box.BoxChild)vbox5[lblProgress];
        l_progressLabelChild.Position = 3;
        l_progressLabelChild.Expand = false;
        l_progressLabelChild.Fill = false;

        // Progress bar and cancel button
        hbox13 = new Gtk.HBox();
        hbox13.Name = "hbox13";
        hbox13.Spacing = 6;
        progressBar = new Gtk.ProgressBar();
        progressBar.Name = "progressBar";
        hbox13.Add(progressBar);
        ((Gtk.Box.BoxChild)hbox13[progressBar]).Position = 0;
        butProgressCancel = new Gtk.Button();
        butProgressCancel.CanFocus = true;
        butProgressCancel.Name = "butProgressCancel";
        butProgressCancel.UseUnderline = true;
        butProgressCancel.Label = Mono.Unix.Catalog.GetString("Cancel");
        hbox13.Add(butProgressCancel);
        var l_cancelChild = (Gtk.Box.BoxChild)hbox13[butProgressCancel];
        l_cancelChild.Position = 1;
        l_cancelChild.Expand = false;
        l_cancelChild.Fill = false;
        vbox5.Add(hbox13);
        var l_hbox13Child = (Gtk.Box.BoxChild)vbox5[hbox13];
        l_hbox13Child.Position = 4;
        l_hbox13Child.Expand = false;
        l_hbox13Child.Fill = false;
        hbox1.Add(vbox5);
        var l_vbox5Child = (Gtk.Box.BoxChild)hbox1[vbox5];
        l_vbox5Child.Position = 2;
        l_vbox5Child.Expand = false;
        l_vbox5Child.Fill = false;
        vbox1.Add(hbox1);
        var l_hbox1Child = (Gtk.Box.BoxChild)vbox1[hbox1];
        l_hbox1Child.Position = 2;
        l_hbox1Child.Expand = false;
        l_hbox1Child.Fill = false;

        // Scrolled notebook
        scrolledwindow1 = new Gtk.ScrolledWindow();
        scrolledwindow1.CanFocus = true;
        scrolledwindow1.Name = "scrolledwindow1";
        scrolledwindow1.ShadowType = Gtk.ShadowType.In;
        var l_viewport = new Gtk.Viewport();
        l_viewport.ShadowType = Gtk.ShadowType.None;
        notebook = new Gtk.Notebook();
        notebook.CanFocus = true;
        notebook.Name = "notebook";
        notebook.CurrentPage = 0;
        notebook.BorderWidth = 2;
        // This placeholder Board tab is destroyed and replaced when `ShowDefaultDataTree` runs.
        boardTab = new BoardTab();
        boardTab.Events = Gdk.EventMask.ButtonPressMask;
        boardTab.Name = "boardTab";
        boardTab.AutoBoardIdEnabled = false;
        notebook.Add(boardTab);
        label1 = new Gtk.Label();
        label1.Name = "label1";
        label1.LabelProp = Mono.Unix.Catalog.GetString("Board");
        notebook.SetTabLabel(boardTab, label1);
        label1.ShowAll();
        l_viewport.Add(notebook);
        scrolledwindow1.Add(l_viewport);
        vbox1.Add(scrolledwindow1);
        ((Gtk.Box.BoxChild)vbox1[scrolledwindow1]).Position = 3;
        this.Add(vbox1);
        if (this.Child != null)
            this.Child.ShowAll();
        // After `ShowAll`, the DAQ image, the warning and the progress widgets are hidden again;
        // the event handlers show them when needed.
        imageUSB.Hide();
        lblWarning.Hide();
        lblProgress.Hide();
        progressBar.Hide();
        this.Show();
        // Closing the window goes through `OnDeleteEvent`, which can cancel the close.
        this.DeleteEvent += new Gtk.DeleteEventHandler(OnDeleteEvent);
    }
}
