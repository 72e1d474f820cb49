namespace Velneto.LorsaTix.OS
{
   public class OsSync
   {
      public OsStatus.OsSts EventOpen( string a_strName ) { return OsStatus.OsSts.Fail; }
      public OsStatus.OsSts EventSet() { return OsStatus.OsSts.Fail; }
      public OsStatus.OsSts EventWait( int a_i32Timeout ) { return OsStatus.OsSts.Fail; }
      public OsStatus.OsSts EventIncludeProcessId( ulong a_u64ProcessId ) { return OsStatus.OsSts.Fail; }
      public OsStatus.OsSts EventClose() { return OsStatus.OsSts.Fail; }
   }
}
