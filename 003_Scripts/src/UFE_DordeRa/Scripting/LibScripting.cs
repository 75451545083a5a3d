using UFE_DramedorFrontEnd.Scripting;

namespace DordeRa.LibScripting
{   
    public class LibScripting : UFE_BaseSynchronization
    {
        public LibScripting()
        {
        }
    }
}
