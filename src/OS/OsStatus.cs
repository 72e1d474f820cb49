/*
 * Status codes for the OS operations, with zero as Success.
 */
namespace Velneto.LorsaTix.OS
{
   public class OsStatus
   {
      public enum OsSts
      {
         Success = 0,
         Fail,
         Timeout,
         ProcessExited,
         Cancel,
         NoData,
         Busy
      }
   }
}
