/*
 * Fills a histogram from DAQ words queued by a writer, using a periodic GLib timer, then invokes a
 * refresh callback. The timer is registered in the constructor and keeps firing until Dispose
 * removes it; ticks while Writer is null do nothing. Each tick spends at most about half the
 * refresh period decoding, so words still queued wait for later ticks.
 */
using static DramedorFrontEnd.Tools.AmplHistoPlot;
using static DordeRa.LibScripting.DaqProcess;

namespace DordeRa.LibGraphics
{
    using GLib;
    using System;
    using UFE_DramedorFrontEnd.ThreadSync;

    internal class DaqMonitoring : IDisposable
    {
        public IUFE_ThreadSyncWriter Writer { get; set; }

        private uint m_refreshTimerId;
        private uint m_refreshPeriod;
        private AmplitudeId m_amplitudeId;
        private HistogramData m_histogram;
        private Action m_onRefreshCb;
        public DaqMonitoring(
            HistogramData x_histo,
            AmplitudeId x_amplitudeId,
            Action x_onRefreshCb,
            uint x_refreshPeriod = 250)
        {
            Writer = null;
            if (x_histo is null) throw new NullReferenceException("Histogram in DaqMonitoring is null");
            if (x_onRefreshCb is null) throw new NullReferenceException("OnRefresh callback in DaqMonitoring is null");
            m_amplitudeId = x_amplitudeId;
            m_refreshPeriod = x_refreshPeriod;
            // Writer was just set to null, so no tick touches the histogram or callback assigned
            // below until a caller sets Writer.
            m_refreshTimerId = Timeout.Add(x_refreshPeriod, OnRefreshTimerCallback);
            m_histogram = x_histo;
            m_onRefreshCb = x_onRefreshCb;
        }
        
        /// <summary>
        /// Returning true keeps the GLib timeout source alive, so this runs every refresh period
        /// until the source is removed.
        /// </summary>
        private bool OnRefreshTimerCallback()
        {
            uint l_daqword = 0;
            if(Writer !=null)
            {
                // Integer division: the default 250 ms gives a 125 ms budget, and 251 also gives
                // 125.
                DateTime l_end = DateTime.Now.AddMilliseconds(m_refreshPeriod / 2);
                // Stops when the budget is used up or the dequeue returns false.
                while (DateTime.Now < l_end && Writer.MonitoringDeQueue(ref l_daqword))
                {
                    decodeAmplitudeHisto(l_daqword, m_amplitudeId, m_histogram);
                }
                // Called on every tick while Writer is set, even if no word was dequeued.
                m_onRefreshCb();
            }
            return true;
        }

        #region IDisposable Support
        private bool m_disposedValue = false;

        /// <summary>
        /// The timer is removed only when disposing is true. There is no finalizer, so an
        /// undisposed instance keeps its timer running.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposedValue)
            {
                if (disposing)
                {
                    Source.Remove(m_refreshTimerId);
                    m_refreshTimerId = 0;
                }
                m_disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
