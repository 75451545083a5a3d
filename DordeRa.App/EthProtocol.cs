/*
 * Ethernet protocol fixed to board 0; forwards the UDP client, sleep times, broadcast flag and
 * handler, and passes null for two base arguments.
 */
using UFE_DramedorFrontEnd.Ethernet;
using UFE_DramedorFrontEnd.Protocol;

namespace DordeRa.App
{
    public class EthProtocol : UFE_EthProtocol
    {
        const byte m_defaultBoard = 0;

        public EthProtocol(UFE_UDPClient x_eth, int[] x_sleep_ms, bool x_broadcast_en, System.Action<string> x_exceptionHandle = null)
            : base(x_eth, m_defaultBoard, x_sleep_ms, x_broadcast_en, null, null, x_exceptionHandle) { }
    }
}
