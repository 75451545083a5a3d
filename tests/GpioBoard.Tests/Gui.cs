/*
 * Runs all GUI work of the tests on one background GTK thread, and starts, answers and closes the
 * program's windows from test code. The first use of Gui starts that thread. Run hands code to the
 * thread and blocks until it returns. Post does not wait, so the test thread stays free to find
 * and answer a modal dialog with Answer, which polls through WaitFor. App.Prepare builds a fresh
 * folder and makes it the current directory, and Create must come after it on the GTK thread,
 * which Start does in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DramedorFrontEnd.Graphics;
using DramedorFrontEnd.Tools;
using Gtk;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GpioBoard.Tests
{
    /// <summary>
    /// One GTK thread with its main loop for every test; the tests run their GUI code on it.
    /// </summary>
    static class Gui
    {
        static Gui()
        {
            // The constructor waits on this event, so no Invoke is queued before Application.Init
            // has run.
            var l_ready = new ManualResetEventSlim();
            new Thread(() =>
            {
                Application.Init();
                l_ready.Set();
                // This call blocks for the life of the thread, and the thread is a background
                // thread so the test process can exit while the loop still runs.
                Application.Run();
            }) { IsBackground = true, Name = "GTK" }.Start();
            l_ready.Wait();
        }

        /// <summary>
        /// The result and any exception are handed back through the closure, and the exception is
        /// rethrown wrapped, so an assertion that fails on the GTK thread fails the test.
        /// </summary>
        public static T Run<T>(Func<T> x_func)
        {
            T l_result = default(T);
            Exception l_error = null;
            var l_done = new ManualResetEventSlim();
            Application.Invoke(delegate
            {
                try { l_result = x_func(); }
                catch (Exception l_ex) { l_error = l_ex; }
                finally { l_done.Set(); }
            });
            // If the GTK thread is still busy after 30 seconds, the test fails instead of hanging.
            Assert.True(l_done.Wait(30000), "the GTK thread did not answer");
            if (l_error != null)
                throw new Exception("On the GTK thread: " + l_error.Message, l_error);
            return l_result;
        }

        public static void Run(System.Action x_action)
        {
            Run<object>(() => { x_action(); return null; });
        }

        /// <summary>
        /// Starts the action on the GTK thread without waiting (it may open a modal dialog).
        /// </summary>
        public static void Post(System.Action x_action)
        {
            Application.Invoke(delegate { x_action(); });
        }

        /// <summary>
        /// Each check runs through Run on the GTK thread and is repeated every 50 ms, so a check
        /// may read widgets; the test fails once 20 seconds have passed.
        /// </summary>
        public static void WaitFor(Func<bool> x_condition, string x_what)
        {
            var l_end = DateTime.Now.AddSeconds(20);
            while (!Run(x_condition))
            {
                Assert.True(DateTime.Now < l_end, "timed out waiting for " + x_what);
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Waits for an open dialog of the type, answers it and returns its title and text.
        /// </summary>
        public static string Answer<T>(ResponseType x_response, Action<T> x_fill = null) where T : Dialog
        {
            T l_dialog = null;
            // Only a visible dialog counts, and the match is stored in the closure variable for
            // the step below.
            WaitFor(() => (l_dialog = Window.ListToplevels().OfType<T>().FirstOrDefault(x_d => x_d.Visible)) != null, "a " + typeof(T).Name);
            return Run(() =>
            {
                x_fill?.Invoke(l_dialog);
                // A MessageDialog titled "T" with text "X" gives "T: X", and any other dialog
                // gives "T: ".
                string l_text = l_dialog.Title + ": " + ((l_dialog as MessageDialog)?.Text ?? "");
                l_dialog.Respond(x_response);
                return l_text;
            });
        }

        /// <summary>
        /// Walks the tree depth-first with each parent before its children. The walk is lazy, so it
        /// must be enumerated on the GTK thread.
        /// </summary>
        public static IEnumerable<Widget> All(Widget x_widget)
        {
            yield return x_widget;
            if (x_widget is Container l_container)
                foreach (var l_child in l_container.Children)
                    foreach (var l_widget in All(l_child))
                        yield return l_widget;
        }

        public static T Find<T>(Widget x_root, Func<T, bool> x_match) where T : Widget
        {
            // First throws InvalidOperationException when no widget matches.
            return All(x_root).OfType<T>().First(x_match);
        }

        public static void Click(Widget x_root, string x_label)
        {
            Run(() => Find<Button>(x_root, x_b => x_b.Label == x_label).Click());
        }

        /// <summary>
        /// The items of one menu of the menu bar, by their labels.
        /// </summary>
        public static Dictionary<string, MenuItem> Menu(Widget x_root, string x_menu)
        {
            // The cast expects the submenu to be a Gtk.Menu. Items without a Label child are left
            // out, and two items with the same label make ToDictionary throw.
            var l_menu = Find<MenuItem>(x_root, x_m => x_m.Child is Label l_label && l_label.Text == x_menu);
            return ((Gtk.Menu)l_menu.Submenu).Children.OfType<MenuItem>().Where(x_m => x_m.Child is Label).ToDictionary(x_m => ((Label)x_m.Child).Text);
        }
    }

    /// <summary>
    /// The program as MainClass starts it, in a folder of its own with the shipped settings and description.
    /// </summary>
    static class App
    {
        /// <summary>
        /// Null until the first Prepare, and replaced by each later one.
        /// </summary>
        public static string Dir { get; private set; }

        /// <summary>
        /// Each window of a test adds handlers to the static conversion events: a new test starts without them.
        /// </summary>
        public static void ResetStatics()
        {
            // Setting each ConversionFinished field to null drops every handler. The second type
            // is found by name in its assembly, and a missing field leads to a
            // NullReferenceException.
            var l_flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
            typeof(DordeRa.LibScripting.LibDaqTools).GetField("ConversionFinished", l_flags).SetValue(null, null);
            typeof(DordeRa.LibGraphics.LibGraphics).Assembly.GetType("DordeRa.LibGraphics.DaqTools").GetField("ConversionFinished", l_flags).SetValue(null, null);
        }

        public static void Prepare(Action<JObject> x_settings = null, Action<JObject> x_desc = null)
        {
            ResetStatics();
            string l_shipped = AppDomain.CurrentDomain.BaseDirectory;
            // A new GUID folder per call keeps the files of one test apart from another's.
            Dir = Path.Combine(Path.GetTempPath(), "gpioboard-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            File.Copy(Path.Combine(l_shipped, "app-settings-defaults.json"), Path.Combine(Dir, "app-settings-defaults.json"));
            // Each tuple is (target name, source name, edit): app-settings.json is built from the
            // defaults file plus x_settings, and config-desc.json from the shipped one plus
            // x_desc.
            foreach (var l_file in new[] { Tuple.Create("app-settings.json", "app-settings-defaults.json", x_settings), Tuple.Create("config-desc.json", "config-desc.json", x_desc) })
            {
                var l_json = JObject.Parse(File.ReadAllText(Path.Combine(l_shipped, l_file.Item2)));
                l_file.Item3?.Invoke(l_json);
                File.WriteAllText(Path.Combine(Dir, l_file.Item1), l_json.ToString());
            }
            // The current directory is process-wide, which is why the assembly turns off parallel
            // test runs.
            Environment.CurrentDirectory = Dir;
        }

        public static MainWindow Create()
        {
            var l_start = new StartWindow();
            l_start.Show();
            var l_window = new MainWindow(l_start);
            l_window.Show();
            l_start.Hide();
            // The socket server starts only when the loaded settings ask for it.
            if (l_window.StartSocketServer)
                l_window.ShowSocketServer(true);
            return l_window;
        }

        public static MainWindow Start(Action<JObject> x_settings = null, Action<JObject> x_desc = null)
        {
            Prepare(x_settings, x_desc);
            return Gui.Run(Create);
        }

        public static void Close(MainWindow x_window)
        {
            Gui.Run(() =>
            {
                // The server is stopped only when a link exists. Every visible top-level window is
                // then destroyed, including leftover dialogs, so the next test starts with none.
                if (x_window.Link != null)
                    x_window.ShowSocketServer(false);
                (x_window.Link as IDisposable)?.Dispose();
                foreach (var l_window in Window.ListToplevels().Where(x_w => x_w.Visible))
                    l_window.Destroy();
            });
        }

        public static UserInput Answers(List<string> x_shown, UserInputResponse x_answer = UserInputResponse.Yes)
        {
            return new UserInput((x_text, x_title, x_choices) =>
            {
                lock (x_shown)
                    x_shown.Add(x_title + ": " + x_text);
                // A YesNo question gets the answer as given. Other choices map Yes to Ok and
                // anything else to Cancel, so No on an OK/Cancel prompt gives Cancel.
                return x_choices == UserInputChoices.YesNo ? x_answer : x_answer == UserInputResponse.Yes ? UserInputResponse.Ok : UserInputResponse.Cancel;
            });
        }

        public static string WriteWords(string x_name, params uint[] x_words)
        {
            // With no Prepare yet, the file goes to the temp folder. BinaryWriter writes each word
            // as 4 little-endian bytes, so eleven words make a 44-byte file.
            string l_file = Path.Combine(Dir ?? Path.GetTempPath(), x_name);
            using (var l_writer = new BinaryWriter(File.Create(l_file)))
                foreach (var l_word in x_words)
                    l_writer.Write(l_word);
            return l_file;
        }
    }
}
