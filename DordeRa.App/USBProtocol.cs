/*
 * USB protocol fixed to board 0; forwards the USB device, sleep times, broadcast flag and handler,
 * and passes null for two base arguments.
 */
using UFE_DramedorFrontEnd.USB;
using UFE_DramedorFrontEnd.Protocol;

namespace DordeRa.App
{
    public class USBProtocol : UFE_USBProtocol
    {
        const byte m_defaultBoard = 0;

        public USBProtocol(UFE_USB x_usb, int[] x_sleep_ms, bool x_broadcast_en, System.Action<string> x_exceptionHandle = null)
            : base(x_usb, m_defaultBoard, x_sleep_ms, x_broadcast_en, null, null, x_exceptionHandle) { }
    }
}
