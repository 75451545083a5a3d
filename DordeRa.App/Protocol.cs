using System;
using UFE_DramedorFrontEnd.Protocol;
using UFE_DramedorFrontEnd.USB;

namespace DordeRa.App
{
    /// <summary>
    /// Gpio board command protocol.
    /// </summary>
	public class Protocol : UFE_Protocol
	{
        /// <summary>
        /// Every Protocol instance passes this fixed board number, 0, to the base constructor;
        /// callers cannot pick another board.
        /// </summary>
        private const byte m_defaultBoard = 0;

        /// <summary>
        /// Goi board protocol constructor.
        /// </summary>
		public Protocol(UFE_USB x_usb, Action<string> x_exceptionHandle = null) :
            base(x_usb,
                 m_defaultBoard,
                 null,
                 null,
                 x_exceptionHandle,
                 true)
		{}
	}
}
