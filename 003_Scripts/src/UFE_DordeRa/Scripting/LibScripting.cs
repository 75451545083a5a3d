using UFE_DramedorFrontEnd.Scripting;

namespace DordeRa.LibScripting
{   
    public partial class LibScripting : UFE_BaseSynchronization
    {
    }
}
