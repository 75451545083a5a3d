/*
 * Extends the base settings with nested Application and Board sections, and a new Application
 * starts with its Board, DataProcessing and Debug sections already created.
 */
using System.Xml.Serialization;

namespace DordeRa.LibScripting {
  public class MyAppSettings : DramedorFrontEnd.Tools.BaseAppSettings {
    public class Application {
      public Application() { }
      /// <summary>
      /// The qualified name picks the derived Board declared below, not the base settings' Board
      /// class.
      /// </summary>
      public MyAppSettings.Board Board = new MyAppSettings.Board();
      public DataProcessing DataProcessing = new DataProcessing();
      public Debug Debug = new Debug();
    }
    public class Board : DramedorFrontEnd.Tools.BaseAppSettings.Board {
      public Board() { }
      
      /// <summary>
      /// Starts as false until it is set.
      /// </summary>
      public bool FEB_V2;

    }

  }
}
