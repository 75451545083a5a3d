// Stand-in for the maker's DramedorFrontEnd library (DramedorFrontEnd.Tools plots): the plot data and plain
// stand-in windows for its renderer: a window with a text summary of the data, no charts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DramedorFrontEnd.Tools
{
    public class AmplHistoPlot
    {
        public class ChannelsSelection
        {
            public int[] Channels;
            public bool[] ChannelsEn;
            public bool MultiChannel { get; set; }
        }

        public class HistogramData
        {
            public HistogramData(int x_nbChannels, int x_nbBins, int x_nbErrorTypes)
            {
                NbChannels = x_nbChannels;
                NbBins = x_nbBins;
                Data = new ulong[x_nbChannels][];
                for (int l_ch = 0; l_ch < x_nbChannels; l_ch++)
                    Data[l_ch] = new ulong[x_nbBins];
                NbBinEvents = new ulong[x_nbChannels];
                BinErrors = new ulong[x_nbChannels + 1][];
                for (int l_ch = 0; l_ch <= x_nbChannels; l_ch++)
                    BinErrors[l_ch] = new ulong[x_nbErrorTypes];
            }

            public int NbChannels { get; }
            public int NbBins { get; }
            public ulong[][] Data { get; }
            public ulong[] NbBinEvents { get; }
            public ulong[][] BinErrors { get; }
        }

        public class Color
        {
            public byte R;
            public byte G;
            public byte B;
        }

        public AmplHistoPlot(ChannelsSelection x_channels, HistogramData x_histogram, bool x_monitoring)
        {
            Selection = x_channels;
            Histogram = x_histogram;
        }

        public ChannelsSelection Selection { get; }
        public HistogramData Histogram { get; }
        public string FileName { get; set; }
        public string PlotType { get; set; }
        public bool Errors { get; set; }
        public bool Ylog { get; set; }
        public double Xmin { get; private set; }
        public double Xmax { get; private set; }
        public double Ymin { get; set; }
        public double Ymax { get; set; }

        /// <summary>
        /// The channels shown: the selected ones, or every channel with events when MultiChannel.
        /// </summary>
        public IEnumerable<int> ShownChannels()
        {
            if (Selection.MultiChannel)
                return Enumerable.Range(0, Histogram.NbChannels).Where(x_ch => Histogram.NbBinEvents[x_ch] > 0);
            return Selection.Channels.Where((x_ch, x_i) => x_ch < Histogram.NbChannels && (Selection.ChannelsEn == null || x_i >= Selection.ChannelsEn.Length || Selection.ChannelsEn[x_i]));
        }

        public void setDefaultXscale()
        {
            Xmin = 0;
            Xmax = Histogram.NbBins - 1;
        }

        public void autoscaleX()
        {
            var l_bins = ShownChannels().SelectMany(x_ch => Enumerable.Range(0, Histogram.NbBins).Where(x_bin => Histogram.Data[x_ch][x_bin] > 0)).ToList();
            if (l_bins.Count == 0)
            {
                setDefaultXscale();
                return;
            }
            Xmin = l_bins.Min();
            Xmax = l_bins.Max();
        }

        public void autoscaleY()
        {
            Ymin = 0;
            Ymax = ShownChannels().Select(x_ch => (double)Histogram.Data[x_ch].Max()).DefaultIfEmpty(0).Max();
        }

        internal string Summary()
        {
            var l_text = new StringBuilder();
            foreach (int l_ch in ShownChannels())
            {
                ulong l_events = Histogram.NbBinEvents[l_ch];
                double l_sum = 0;
                for (int l_bin = 0; l_bin < Histogram.NbBins; l_bin++)
                    l_sum += (double)Histogram.Data[l_ch][l_bin] * l_bin;
                l_text.AppendLine(string.Format("CH{0}: {1} events, mean {2:F2}", l_ch, l_events, l_events > 0 ? l_sum / l_events : 0));
            }
            l_text.AppendLine(string.Format("X: {0} .. {1}   Y: {2} .. {3}{4}", Xmin, Xmax, Ymin, Ymax, Ylog ? " (log)" : ""));
            if (Errors)
                l_text.AppendLine("Errors were detected");
            return l_text.ToString();
        }
    }

    public class AmplPlot
    {
        public class PlotData
        {
            public PlotData(int x_nbChannels, ulong x_xmax)
            {
                NbChannels = x_nbChannels;
                Xmax = x_xmax;
                Data = new double[x_nbChannels][];
                for (int l_ch = 0; l_ch < x_nbChannels; l_ch++)
                    Data[l_ch] = new double[x_xmax];
                Index = new ulong[x_nbChannels];
                Conversion = new Func<ushort, double>[x_nbChannels];
                Name = new string[x_nbChannels];
            }

            public int NbChannels { get; }
            public ulong Xmax { get; }
            public double[][] Data { get; }
            public ulong[] Index { get; }
            public Func<ushort, double>[] Conversion { get; }
            public string[] Name { get; }

            public void clearData()
            {
                for (int l_ch = 0; l_ch < NbChannels; l_ch++)
                    Array.Clear(Data[l_ch], 0, Data[l_ch].Length);
                Array.Clear(Index, 0, Index.Length);
            }
        }

        public AmplPlot(AmplHistoPlot.ChannelsSelection x_channels, PlotData x_data, bool x_monitoring)
        {
            Selection = x_channels;
            Data = x_data;
        }

        public AmplHistoPlot.ChannelsSelection Selection { get; }
        public PlotData Data { get; }
        public string FileName { get; set; }
        public string PlotType { get; set; }
        public double Xmin { get; private set; }
        public double Xmax { get; private set; }
        public double Ymin { get; private set; }
        public double Ymax { get; private set; }

        public IEnumerable<int> ShownChannels()
        {
            if (Selection.MultiChannel)
                return Enumerable.Range(0, Data.NbChannels).Where(x_ch => Data.Index[x_ch] > 0);
            return Selection.Channels.Where(x_ch => x_ch < Data.NbChannels);
        }

        public void autoscaleX()
        {
            Xmin = 0;
            Xmax = ShownChannels().Select(x_ch => (double)Data.Index[x_ch]).DefaultIfEmpty(0).Max();
        }

        public void autoscaleY()
        {
            var l_values = ShownChannels().SelectMany(x_ch => Data.Data[x_ch].Take((int)Data.Index[x_ch])).ToList();
            Ymin = l_values.Count > 0 ? l_values.Min() : 0;
            Ymax = l_values.Count > 0 ? l_values.Max() : 0;
        }

        internal string Summary()
        {
            var l_text = new StringBuilder();
            foreach (int l_ch in ShownChannels())
            {
                ulong l_points = Data.Index[l_ch];
                l_text.AppendLine(string.Format("CH{0} {1}: {2} points, last {3:F3}", l_ch, Data.Name[l_ch], l_points, l_points > 0 ? Data.Data[l_ch][l_points - 1] : 0));
            }
            l_text.AppendLine(string.Format("X: {0} .. {1}   Y: {2:F3} .. {3:F3}", Xmin, Xmax, Ymin, Ymax));
            return l_text.ToString();
        }
    }

    /// <summary>
    /// Stand-in for the histogram renderer: the file, the plot type and a summary of the data.
    /// </summary>
    public class HistogramPlotWindow : Gtk.Window
    {
        readonly AmplHistoPlot m_plot;
        readonly string m_message;
        readonly Gtk.Label m_summary = new Gtk.Label();

        public HistogramPlotWindow(AmplHistoPlot x_plot, UserInput x_userInput, string message = "", AmplHistoPlot.Color[] colors = null, Action onClose = null, bool modal = false)
            : base(string.Format("{0} - {1}", x_plot.FileName, x_plot.PlotType))
        {
            m_plot = x_plot;
            m_message = message;
            Modal = modal;
            SetDefaultSize(480, 320);
            WindowPosition = Gtk.WindowPosition.Center;
            Add(m_summary);
            OnPlot(false);
            if (onClose != null)
                DeleteEvent += (o, a) => onClose();
            ShowAll();
        }

        public string SummaryText { get { return m_summary.Text; } }

        public void OnPlot(bool x_autoscale)
        {
            if (x_autoscale)
            {
                m_plot.autoscaleX();
                m_plot.autoscaleY();
            }
            m_summary.Text = m_plot.Summary() + m_message;
        }
    }

    /// <summary>
    /// Stand-in for the plot renderer: the file, the plot type and a summary of the points.
    /// </summary>
    public class PlotWindow : Gtk.Window
    {
        readonly Gtk.Label m_summary = new Gtk.Label();

        public PlotWindow(AmplPlot x_plot, UserInput x_userInput, string message = "", AmplHistoPlot.Color[] colors = null)
            : base(string.Format("{0} - {1}", x_plot.FileName, x_plot.PlotType))
        {
            SetDefaultSize(480, 320);
            WindowPosition = Gtk.WindowPosition.Center;
            m_summary.Text = x_plot.Summary() + message;
            Add(m_summary);
            ShowAll();
        }

        public string SummaryText { get { return m_summary.Text; } }
    }
}
