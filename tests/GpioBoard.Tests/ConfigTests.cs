/*
 * Checks how the main window tracks its configuration: edits through the generated spin buttons,
 * the modified marker in the config label, saving and loading through the private LibMenu, the
 * quit prompt, and errors found while reading the description and the app settings. Spin buttons
 * are found by a name that joins the variable's path and index, and widget access happens inside
 * Gui.Run. Tests that break a file use App.Prepare to change the settings or the description
 * before App.Create builds the window. They post that creation because it stops on an error
 * dialog.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using DramedorFrontEnd.Graphics;
using Gtk;
using Xunit;

namespace GpioBoard.Tests
{
    public class ConfigTests
    {
        static string ConfigLabel(MainWindow x_window)
        {
            // The text is 'Configuration File :' when saved or loaded, and 'Configuration File
            // (modified) : ' after an unsaved edit.
            return Gui.Find<Label>(x_window, x_l => x_l.Name == "lblConfigFile").Text;
        }

        static SpinButton Spin(MainWindow x_window, string x_name)
        {
            return Gui.Find<SpinButton>(x_window, x_s => x_s.Name == x_name);
        }

        [Fact]
        public void EditingAValueMarksTheConfigurationModified()
        {
            var l_window = App.Start();
            try
            {
                Gui.Run(() =>
                {
                    Assert.Equal("Configuration File :", ConfigLabel(l_window));
                    // Setting the spin button writes through to the link's data tree at once and
                    // marks the configuration modified.
                    Spin(l_window, "Readout.Trigger.GateLength[0]").Value = 200;
                    Assert.Equal(200, l_window.Link.DataTree.AllVars.First(x_v => x_v.Name == "GateLength").Value);
                    Assert.Equal("Configuration File (modified) : ", ConfigLabel(l_window));
                });
            }
            finally
            {
                App.Close(l_window);
            }
        }

        /// <summary>
        /// The JSON and the XML forms must both round-trip the same value.
        /// </summary>
        [Theory]
        [InlineData("saved.json")]
        [InlineData("saved.xml")]
        public void SavedConfigurationLoadsBackIntoTheLinkTree(string x_name)
        {
            var l_window = App.Start();
            try
            {
                // m_libMenu is private, so it is read by reflection.
                var l_menu = (LibMenu)typeof(MainWindow).GetField("m_libMenu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(l_window);
                string l_file = Path.Combine(App.Dir, x_name);
                Gui.Run(() =>
                {
                    Spin(l_window, "Channels.Threshold.Dac[2]").Value = 777;
                    l_menu.SaveConfiguration(l_file);
                    Assert.Equal("Configuration File :", ConfigLabel(l_window));
                    Assert.Equal(l_file, l_window.ConfigFilename);

                    // Changing the value after saving sets FileChanged, so the load below must
                    // both restore 777 and clear the flag.
                    Spin(l_window, "Channels.Threshold.Dac[2]").Value = 5;
                    Assert.True(l_menu.FileChanged);
                    l_menu.LoadConfiguration(l_file);

                    Assert.Equal(777, l_window.Link.DataTree.AllVars.First(x_v => x_v.Name == "Dac" && x_v.Index == 2).Value);
                    Assert.Equal(777, Spin(l_window, "Channels.Threshold.Dac[2]").ValueAsInt);
                    Assert.Equal("Configuration File :", ConfigLabel(l_window));
                    Assert.False(l_menu.FileChanged);
                });
            }
            finally
            {
                App.Close(l_window);
            }
        }

        [Fact]
        public void ClosingWithUnsavedChangesAsksAndNoKeepsTheWindow()
        {
            var l_window = App.Start();
            try
            {
                var l_args = new DeleteEventArgs();
                Gui.Run(() => Spin(l_window, "Readout.Trigger.Holdoff[0]").Value = 11);
                // The private delete handler is called directly with its own args, so RetVal can
                // be read afterwards; it is posted because it waits on the quit dialog.
                Gui.Post(() => typeof(MainWindow).GetMethod("OnDeleteEvent", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(object), typeof(DeleteEventArgs) }, null).Invoke(l_window, new object[] { l_window, l_args }));
                Assert.StartsWith("Quit: ", Gui.Answer<MessageDialog>(ResponseType.No));
                // Answering No sets RetVal to true, which in GTK keeps the window from closing,
                // and the link stays alive.
                Gui.WaitFor(() => l_args.RetVal is bool l_keep && l_keep, "the window to stay");
                Assert.NotNull(l_window.Link);
            }
            finally
            {
                App.Close(l_window);
            }
        }

        [Fact]
        public void DescriptionDefaultOutsideItsRangeIsReportedByName()
        {
            // The second variable of the first array gets a default of 300, which lies outside its
            // [0, 255] range.
            App.Prepare(null, x_desc => x_desc["Guis"][0]["Arrays"][0]["Variables"][1]["Default"] = 300);
            MainWindow l_window = null;
            Gui.Post(() => l_window = App.Create());
            Assert.Equal("config-desc.json Reading Error: Variable 'Readout/Trigger/Holdoff': Default 300 is outside [0, 255]", Gui.Answer<MessageDialog>(ResponseType.Ok));
            Gui.WaitFor(() => l_window != null, "the window");
            // A description error leaves the window without a link.
            Assert.Null(l_window.Link);
            App.Close(l_window);
        }

        [Fact]
        public void MissingSocketServerSectionDisablesTheServerAndGoesOn()
        {
            // A missing SocketServer section is only a warning: the server is disabled and the
            // link is still created.
            App.Prepare(x_settings => ((Newtonsoft.Json.Linq.JObject)x_settings["BoardLibSettings"]["Configuration"]).Remove("SocketServer"));
            MainWindow l_window = null;
            Gui.Post(() => l_window = App.Create());
            Assert.StartsWith("app-settings Reading Error: Socket Server will be disabled", Gui.Answer<MessageDialog>(ResponseType.Ok));
            Gui.WaitFor(() => l_window != null, "the window");
            Assert.NotNull(l_window.Link);
            App.Close(l_window);
        }
    }
}
