/*
 * Starts Gtk with a start window and swaps in the main window shortly after. If an exception
 * reaches Main, the whole exception chain is written to a crash log.
 */
using System;
using System.IO;
using System.Text;
using Gtk;
using DramedorFrontEnd.Graphics;

namespace DordeRa.App
{
    class MainClass
    {
        public static void Main(string[] args)
        {
            try
            {
                Application.Init();

                StartWindow l_startWindow = new StartWindow();
                l_startWindow.Show();

                // Runs once, 100 ms after being scheduled, because returning false removes the
                // timeout; the start window is handed to the main window before being hidden.
                GLib.Timeout.Add(100, delegate
                {
                    MainWindow l_mainWindow = new MainWindow(l_startWindow);
                    l_mainWindow.Show();
                    l_startWindow.Hide();
                    l_startWindow = null;

                    if (l_mainWindow.StartSocketServer)
                    {
                        l_mainWindow.ShowSocketServer(true);
                    }

                    return false;
                });

                Application.Run();
            }

            catch (Exception exc)
            {
                StringBuilder l_msg = new StringBuilder();
                Exception l_exc = exc;
                // Walks from the outer exception to the innermost one, appending each message and
                // stack trace.
                do
                {
                    if (l_msg.Length == 0)
                    {
                        l_msg.Append("An exception has occurred: ");
                    }
                    else
                    {
                        l_msg.Append("\nInner exception: ");
                    }

                    l_msg.Append(l_exc.Message);
                    l_msg.Append("\n");
                    l_msg.Append(l_exc.StackTrace);

                    l_exc = l_exc.InnerException;

                } while (l_exc != null);

                // Spaces, colons and slashes in the local timestamp become underscores so it forms
                // a single file name, relative to the working directory.
                File.WriteAllText("Crash_" + DateTime.Now.ToString().Replace(' ', '_').Replace(':', '_').Replace('\\', '_').Replace('/', '_') + ".log", l_msg.ToString());
            }
        }
    }
}
