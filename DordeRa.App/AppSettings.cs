/*
 * Holds application configuration as nested classes whose fields carry default values; each new
 * Application creates its own Board and Debug sections.
 */
namespace DordeRa.App
{
    //------------------------------------------------------
    internal static class AppSettings
    {
        //------------------------------------------------------
        public class Application
        {
            public Board Board = new Board();
            public Debug Debug = new Debug();
        }

        //------------------------------------------------------
        public class Board
        {
            public bool AbsoluteChannelIndex = true;
        }

        //------------------------------------------------------
        public class Debug
        {
            public bool TabVisible = true;
            /// <summary>
            /// Off by default, unlike the other switches here, which default to true.
            /// </summary>
            public bool SerialPortTest = false;
        }
    }
}
