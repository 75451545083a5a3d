// Stand-in for the maker's DramedorFrontEnd library (DramedorFrontEnd.GuiTools): menus, file picker, message
// box, the widgets generated from the configuration description and the channel selection dialog (GTK# 2).
using System;
using System.Linq;
using DramedorFrontEnd.Config;
using DramedorFrontEnd.Tools;
using Gtk;

namespace DramedorFrontEnd.GuiTools
{
    public static class GuiMenu
    {
        public static Menu AddSubMenu(string x_name, out MenuItem x_item)
        {
            x_item = new MenuItem(x_name);
            var l_menu = new Menu();
            x_item.Submenu = l_menu;
            return l_menu;
        }

        public static Menu AddSubMenu(Menu x_parent, string x_name)
        {
            var l_menu = AddSubMenu(x_name, out var l_item);
            x_parent.Append(l_item);
            return l_menu;
        }

        public static MenuItem AddMenuItem(Menu x_menu, string x_name, System.Action x_action)
        {
            var l_item = new MenuItem(x_name);
            l_item.Activated += (o, e) => x_action();
            x_menu.Append(l_item);
            return l_item;
        }

        public static void AddMenuSeparator(Menu x_menu)
        {
            x_menu.Append(new SeparatorMenuItem());
        }
    }

    public static class GuiHelpers
    {
        public static string PickFileToRead(string x_title, string[] x_filter, string x_file, Window x_parent, string x_lastDir)
        {
            return PickFile(x_title, FileChooserAction.Open, x_filter, x_file, x_parent, x_lastDir);
        }

        internal static string PickFile(string x_title, FileChooserAction x_action, string[] x_filter, string x_file, Window x_parent, string x_lastDir)
        {
            using (var l_dialog = new FileChooserDialog(x_title, x_parent, x_action, "Cancel", ResponseType.Cancel, x_action == FileChooserAction.Save ? "Save" : "Open", ResponseType.Accept))
            {
                var l_filter = new FileFilter { Name = x_filter[0] };
                l_filter.AddPattern(x_filter[1]);
                l_dialog.AddFilter(l_filter);
                l_dialog.DoOverwriteConfirmation = true;
                if (!string.IsNullOrEmpty(x_file))
                    l_dialog.SetFilename(x_file);
                else if (!string.IsNullOrEmpty(x_lastDir))
                    l_dialog.SetCurrentFolder(x_lastDir);
                string l_result = l_dialog.Run() == (int)ResponseType.Accept ? l_dialog.Filename : null;
                l_dialog.Destroy();
                return l_result;
            }
        }

        public static string SetFileNameMarkup(string x_name, bool x_changed)
        {
            string l_name = GLib.Markup.EscapeText(x_name ?? "");
            return x_changed ? "<b><i>" + l_name + " *</i></b>" : "<b>" + l_name + "</b>";
        }
    }

    public static class FlexibleMessageBox
    {
        public static MainThread MainThreadHandle;

        public static UserInputResponse Show(string x_text, string x_title, UserInputChoices x_choices)
        {
            Func<UserInputResponse> l_show = () =>
            {
                var l_buttons = x_choices == UserInputChoices.YesNo ? ButtonsType.YesNo : x_choices == UserInputChoices.OkCancel ? ButtonsType.OkCancel : ButtonsType.Ok;
                using (var l_dialog = new MessageDialog(null, DialogFlags.Modal, MessageType.Other, l_buttons, false, "{0}", x_text))
                {
                    l_dialog.Title = x_title;
                    var l_response = (ResponseType)l_dialog.Run();
                    l_dialog.Destroy();
                    switch (l_response)
                    {
                        case ResponseType.Yes: return UserInputResponse.Yes;
                        case ResponseType.No: return UserInputResponse.No;
                        case ResponseType.Ok: return UserInputResponse.Ok;
                        default: return x_choices == UserInputChoices.YesNo ? UserInputResponse.No : UserInputResponse.Cancel;
                    }
                }
            };
            return MainThreadHandle != null ? MainThreadHandle.RunOnMainThread(l_show) : l_show();
        }
    }

    public static class GuiGenerator
    {
        [Flags]
        public enum GenerationOptions
        {
            None = 0,
            HorizontalContainers = 1,
            ShowChannelAbsolute = 2
        }

        /// <summary>
        /// One GUI root: a frame per array, a spin button per variable and element, Configure buttons.
        /// </summary>
        public static Widget GenerateForConfig(DataTreeGui x_tree, Action<DataTreeArray> x_configure, Action<DataTreeVar> x_user, GenerationOptions x_options)
        {
            var l_page = new VBox(false, 6);
            Box l_arrays = (x_options & GenerationOptions.HorizontalContainers) != 0 ? (Box)new HBox(false, 6) : new VBox(false, 6);
            foreach (var l_array in x_tree.Arrays)
            {
                var l_desc = l_array.Desc;
                var l_table = new Table((uint)l_desc.Variables.Count + 2, (uint)l_desc.Size + 1, false);
                for (int l_i = 0; l_i < l_desc.Size; l_i++)
                {
                    int l_label = (x_options & GenerationOptions.ShowChannelAbsolute) != 0 ? l_desc.Offset + l_i : l_i;
                    l_table.Attach(new Label(l_label.ToString()), (uint)l_i + 1, (uint)l_i + 2, 0, 1);
                }
                for (int l_v = 0; l_v < l_desc.Variables.Count; l_v++)
                {
                    l_table.Attach(new Label(l_desc.Variables[l_v].Name) { Xalign = 0 }, 0, 1, (uint)l_v + 1, (uint)l_v + 2);
                    for (int l_i = 0; l_i < l_desc.Size; l_i++)
                        l_table.Attach(CreateSpin(l_array.Vars[l_v * l_desc.Size + l_i], x_user), (uint)l_i + 1, (uint)l_i + 2, (uint)l_v + 1, (uint)l_v + 2);
                }
                var l_configure = new Button("Configure");
                l_configure.Clicked += (o, e) => x_configure(l_array);
                l_table.Attach(l_configure, 0, 1, (uint)l_desc.Variables.Count + 1, (uint)l_desc.Variables.Count + 2, AttachOptions.Fill, AttachOptions.Fill, 0, 4);
                var l_frame = new Frame(l_array.Name);
                l_frame.Add(l_table);
                l_arrays.PackStart(l_frame, false, false, 0);
            }
            l_page.PackStart(l_arrays, false, false, 0);
            var l_configureAll = new Button("Configure all");
            l_configureAll.Clicked += (o, e) => x_configure(null);
            var l_line = new HBox(false, 6);
            l_line.PackStart(l_configureAll, false, false, 0);
            l_page.PackStart(l_line, false, false, 0);
            return l_page;
        }

        static SpinButton CreateSpin(DataTreeVar x_var, Action<DataTreeVar> x_user)
        {
            var l_spin = new SpinButton(x_var.Desc.Min, x_var.Desc.Max, 1) { Value = x_var.Value, Name = x_var.Path + "[" + x_var.Index + "]" };
            bool l_updating = false;
            l_spin.ValueChanged += (o, e) =>
            {
                if (l_updating)
                    return;
                x_var.Value = l_spin.ValueAsInt;
                if (x_var.Desc.User)
                    x_user(x_var);
            };
            Action<DataTreeVar, object> l_follow = (x_changed, x_previous) =>
            {
                l_updating = true;
                l_spin.Value = x_changed.Value;
                l_updating = false;
            };
            x_var.Changed += l_follow;
            l_spin.Destroyed += (o, e) => x_var.Changed -= l_follow;
            return l_spin;
        }
    }

    public class ChannelSelectDialog : Dialog
    {
        readonly CheckButton m_all = new CheckButton("All channels");
        readonly SpinButton m_channel;

        public ChannelSelectDialog(uint x_nbChannels, Window x_parent)
            : base("Channel selection", x_parent, DialogFlags.Modal)
        {
            m_channel = new SpinButton(0, x_nbChannels - 1, 1);
            var l_line = new HBox(false, 6);
            l_line.PackStart(new Label("Channel"), false, false, 0);
            l_line.PackStart(m_channel, false, false, 0);
            VBox.PackStart(m_all, false, false, 4);
            VBox.PackStart(l_line, false, false, 4);
            m_all.Toggled += (o, e) => m_channel.Sensitive = !m_all.Active;
            AddButton("Cancel", ResponseType.Cancel);
            AddButton("Ok", ResponseType.Ok);
            ShowAll();
        }

        public AmplHistoPlot.ChannelsSelection SelectedChannels
        {
            get
            {
                return new AmplHistoPlot.ChannelsSelection
                {
                    Channels = new[] { m_channel.ValueAsInt },
                    ChannelsEn = new[] { true },
                    MultiChannel = m_all.Active
                };
            }
        }
    }
}
