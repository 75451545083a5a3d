using UFE_DramedorFrontEnd.Scripting;
using System;

namespace DordeRa.LibScripting
{
    public partial class LibScripting : UFE_BaseSynchronization
    {
        // Scripting constructors are using no arguments

        public LibScripting()
        {
            // This is constructor made for instantiation on Library inside same address space, i.e. no serialization
            // Useful for debug
        }

        /// <summary>
        /// Passes through the conversion progress and gives 0 when none is running.
        /// </summary>
        public static double ProgressValue
        {
            get
            {
                return LibDaqTools.ProgressValue;
            }
        }

        [VisibleFromScriptNoInvoke]
        [VisibleFromSocketNoInvoke]
        [VisibleFromScriptRunOnSocketNoInvoke]
        public long CheckAndExtractFEEData(String x_filename, UInt64 x_nbWordToRead=0, UInt64 x_startingWordToRead=0)
        {
            string l_msg = "";
            UInt64 l_ret = 0;
            // Runs on the GUI thread through Sync.GuiCall, with the file given as both input and
            // output.
            l_ret = Sync.GuiCall(() => FEEdata.CheckAndExtractData(x_filename, x_filename, out l_msg, x_nbWordToRead, x_startingWordToRead));
            // Any message counts as a failure: it is printed and -1 is returned.
            if (l_msg != "")
            {
                System.Console.WriteLine(l_msg);
                return -1;
            }
            Sync.Sleep(10);
            return (long)l_ret;
        }
    }
}
