/*
 * Adds a test script, None, to the partial LibScripting class; its only step calls Sync.Sleep with
 * 100.
 */
namespace DordeRa.LibScripting
{
	public partial class LibScripting : UFE_DramedorFrontEnd.Scripting.UFE_BaseSynchronization
	{
		#region Scripts

		// -------------------------------------------------
		// P A R A M E T E R S
		// -------------------------------------------------

		#region P A R A M E T E R S

		#region Config

		#endregion Config

		#region Test

		public void None(string x_filename, ulong x_nbWordToRead = 0, ulong x_startingWordToRead = 0)
		{


			// This is the method's only work, and what the 100 measures depends on Sync.Sleep.
			Sync.Sleep(100);
		}

		#endregion Test

		#endregion P A R A M E T E R S
		#endregion Scripts
	}


}
