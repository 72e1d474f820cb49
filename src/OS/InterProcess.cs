using System;

namespace Velneto.LorsaTix.OS
{
   public enum InterProcessMode { Unknown, Desktop, Service }
   public enum InterProcessAction { Unknown, Debug, Start, Pause, Stop }
   public enum InterProcessDestination { All, AllButUs }

   public class InterProcess
   {
      public static bool Send( InterProcessMode a_mode, InterProcessDestination a_destination, InterProcessAction a_action, string a_strData ) { return false; }
      public bool StartReader( InterProcessMode a_mode, Action<InterProcessAction, string> a_callback ) { return false; }
      public void Stop() { }
   }
}
