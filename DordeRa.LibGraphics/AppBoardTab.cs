/*
 * Builds a vertical set of plot buttons and an "FEB Version 2" checkbox inside a box supplied by
 * the caller, and wires each widget to a callback passed to the constructor. The four plot buttons
 * are always created, but the HG monitoring button is created and wired only when x_monitoring is
 * true, so btnHGMonitoring stays null otherwise. The FEB_v2 property and the checkbox callback
 * both work on the checkbox's live Active state. Widgets are packed in the order they are created,
 * and that order fixes their top-to-bottom order in the box.
 */
using Gtk;
using System;
using Action = System.Action;

namespace DordeRa.LibGraphics
{
    internal class AppBoardTab
    {
        #region Widgets declaration
        private Gtk.Button btnAppPlotHG;
        private Gtk.Button btnAppPlotLG;
        private Gtk.Button btnAppPlotTDiff;
        private Gtk.Button btnAppPlotHKB;
        private Gtk.Button btnHGMonitoring;
        private Gtk.CheckButton chkFEBv2;
        #endregion

        #region Properties

        /// <summary>
        /// Has no backing field: reading and writing go straight to the checkbox, so the value
        /// always matches what the user sees.
        /// </summary>
        public bool FEB_v2
        {
            get { return chkFEBv2.Active; }
            set { chkFEBv2.Active = value; }
        }
        #endregion

        public AppBoardTab(Gtk.VBox x_box
            , Action x_hg
            , Action x_lg
            , Action x_tdiff
            , Action x_hkb
            , Action x_hgMonitoring
            , bool x_monitoring
            , Action <bool> x_onFebV2Changed
            )
        {
            #region Widget Creation
            btnAppPlotHG = new Gtk.Button("PlotHG");
            btnAppPlotHG.CanFocus = true;
            btnAppPlotHG.UseUnderline = true;
            // expand=false and fill=false keep each widget at its natural height, stacked from the
            // top with no padding.
            x_box.PackStart(btnAppPlotHG, false, false, 0);

            btnAppPlotLG = new Gtk.Button("Plot LG");
            btnAppPlotLG.CanFocus = true;
            btnAppPlotLG.UseUnderline = true;
            x_box.PackStart(btnAppPlotLG, false, false, 0);

            btnAppPlotTDiff = new Gtk.Button("Plot TDiff");
            btnAppPlotTDiff.CanFocus = true;
            btnAppPlotTDiff.UseUnderline = true;
            x_box.PackStart(btnAppPlotTDiff, false, false, 0);

            btnAppPlotHKB = new Gtk.Button("Plot HKB");
            btnAppPlotHKB.CanFocus = true;
            btnAppPlotHKB.UseUnderline = true;
            x_box.PackStart(btnAppPlotHKB, false, false, 0);

            // The same flag guards the event wiring below, because btnHGMonitoring is null when
            // monitoring is off.
            if (x_monitoring)
            {
                btnHGMonitoring = new Gtk.Button("HG Monitoring Plot");
                btnHGMonitoring.CanFocus = true;
                btnHGMonitoring.UseUnderline = true;
                
                x_box.PackStart(btnHGMonitoring, false, false, 0);
            }

            this.chkFEBv2 = new Gtk.CheckButton();
            this.chkFEBv2.Sensitive = true;
            this.chkFEBv2.CanFocus = true;
            this.chkFEBv2.Name = "chkFEBv2";
            this.chkFEBv2.Label = "FEB Version 2";
            this.chkFEBv2.DrawIndicator = true;
            this.chkFEBv2.UseUnderline = true;
            x_box.PackStart(this.chkFEBv2, false, false, 0);
            #endregion
            #region events
            // The delegates capture the constructor's actions. The actions are not checked for
            // null, so a missing action only fails when its button is clicked.
            btnAppPlotHG.Clicked += delegate { x_hg(); };
            btnAppPlotLG.Clicked += delegate { x_lg(); };
            btnAppPlotHKB.Clicked += delegate { x_hkb(); };
            btnAppPlotTDiff.Clicked += delegate { x_tdiff(); };
            if (x_monitoring)
                btnHGMonitoring.Clicked += delegate { x_hgMonitoring(); };
            // Active is read inside the handler, when the click happens, so the callback receives
            // the state after the toggle.
            chkFEBv2.Clicked += delegate { x_onFebV2Changed(chkFEBv2.Active); };
            #endregion
        }
    }
}
