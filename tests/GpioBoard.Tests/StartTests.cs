/*
 * Starts the program in a fresh folder and checks the main window's title, labels, tabs and menus,
 * and the error dialogs that broken settings cause. Where a dialog is expected, Create is posted
 * rather than run, the test answers the dialog, and then it waits for Create to return before
 * closing.
 */
using System.IO;
using System.Linq;
using Gtk;
using Xunit;

namespace GpioBoard.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainWindowShowsTheDescriptionTitleTabsAndMenus()
        {
            var l_window = App.Start();
            try
            {
                Gui.Run(() =>
                {
                    Assert.Equal("GPIO Board", l_window.Title);
                    Assert.Contains("(USB link)", Gui.Find<Label>(l_window, x_l => x_l.Name == "lblAppTitle").Text);
                    Assert.StartsWith("Version: ", Gui.Find<Label>(l_window, x_l => x_l.Name == "lblVersion").Text);
                    // The always-true match takes the first notebook in depth-first order.
                    var l_notebook = Gui.Find<Notebook>(l_window, x_n => true);
                    Assert.Equal(new[] { "Board", "Readout", "Channels", "Debug" }, l_notebook.Children.Select(x_c => l_notebook.GetTabLabelText(x_c)));
                    var l_menus = Gui.Find<MenuBar>(l_window, x_m => true).Children.Cast<MenuItem>().Select(x_m => ((Label)x_m.Child).Text);
                    Assert.Equal(new[] { "File", "Util", "App", "Help" }, l_menus);
                });
            }
            finally
            {
                App.Close(l_window);
            }
        }

        [Fact]
        public void SettingsWithAJsonSyntaxErrorGiveAReadingErrorMessage()
        {
            App.Prepare();
            // Overwrites the prepared settings with JSON cut off after its first key.
            File.WriteAllText("app-settings.json", "{ \"BoardLibSettings\": { ");
            MainWindow l_window = null;
            Gui.Post(() => l_window = App.Create());
            string l_message = Gui.Answer<MessageDialog>(ResponseType.Ok);
            Assert.StartsWith("app-settings Reading Error: JSON syntax error : ", l_message);
            // The window is still created once the dialog is answered.
            Gui.WaitFor(() => l_window != null, "the window");
            App.Close(l_window);
        }

        [Fact]
        public void AFailureWhileCreatingTheMenusStopsTheStart()
        {
            // Nulls the PlotColors setting, and the test expects the menu error dialog from that.
            App.Prepare(x_settings => x_settings["AppSettings"]["DataProcessing"]["PlotColors"] = null);
            MainWindow l_window = null;
            Gui.Post(() => l_window = App.Create());
            Assert.StartsWith("An error occurred while creating menus!", Gui.Answer<MessageDialog>(ResponseType.Ok));
            // If Create has not returned within 20 seconds, the wait fails the test.
            Gui.WaitFor(() => l_window != null, "the window without a second error");
            App.Close(l_window);
        }
    }
}
