using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Velneto.LorsaTix.OS.Logging;

namespace Velneto.LorsaTix.OS
{
   /// <summary>
   /// A named event shared between processes, cleared by the wait that takes it: a named
   /// EventWaitHandle on Windows, elsewhere a word in a small mapped file per name in the temp
   /// folder.
   /// </summary>
   public unsafe class OsSync
   {
      EventWaitHandle m_eventwaithandle;
      OsMappedFile m_osmappedfile;
      int m_i32ProcessId;

      public OsStatus.OsSts EventOpen( string a_strName )
      {
         try
         {
            if( OsCfg.IsWindows() )
            {
               m_eventwaithandle = new EventWaitHandle( false, EventResetMode.AutoReset, a_strName );
            }
            else
            {
               m_osmappedfile = new OsMappedFile( Path.Combine( Path.GetTempPath(), a_strName + ".event" ), sizeof( int ) );
            }
         }
         catch( Exception ex )
         {
            OsLog.WriteMessage( "unable to open event " + a_strName + ": " + ex.Message, Level.Error );
            return OsStatus.OsSts.Fail;
         }
         return OsStatus.OsSts.Success;
      }

      public OsStatus.OsSts EventSet()
      {
         if( m_eventwaithandle != null )
         {
            m_eventwaithandle.Set();
         }
         else if( m_osmappedfile != null )
         {
            Interlocked.Exchange( ref *(int*)m_osmappedfile.Pointer, 1 );
         }
         else
         {
            return OsStatus.OsSts.Fail;
         }
         return OsStatus.OsSts.Success;
      }

      /// <summary>
      /// Waits for the event and clears it; -1 waits without end. ProcessExited once the process
      /// given to EventIncludeProcessId no longer lives.
      /// </summary>
      public OsStatus.OsSts EventWait( int a_i32Timeout )
      {
         if( m_eventwaithandle == null && m_osmappedfile == null )
         {
            return OsStatus.OsSts.Fail;
         }
         Stopwatch stopwatch = Stopwatch.StartNew();
         long i64NextProcessCheck = 0;
         for( int i32Pass = 0; ; i32Pass++ )
         {
            long i64Left = a_i32Timeout < 0 ? 100 : a_i32Timeout - stopwatch.ElapsedMilliseconds;
            if( m_eventwaithandle != null
              ? m_eventwaithandle.WaitOne( (int)Math.Max( 0, Math.Min( 100, i64Left ) ) )
              : Interlocked.CompareExchange( ref *(int*)m_osmappedfile.Pointer, 0, 1 ) == 1 )
            {
               return OsStatus.OsSts.Success;
            }
            if( m_i32ProcessId != 0 && stopwatch.ElapsedMilliseconds >= i64NextProcessCheck )
            {
               if( !InterProcess.ProcessRuns( m_i32ProcessId ) )
               {
                  return OsStatus.OsSts.ProcessExited;
               }
               i64NextProcessCheck = stopwatch.ElapsedMilliseconds + 100;
            }
            if( a_i32Timeout >= 0 && stopwatch.ElapsedMilliseconds >= a_i32Timeout )
            {
               return OsStatus.OsSts.Timeout;
            }
            // the mapped word is polled: at first at once, then each millisecond
            if( m_osmappedfile != null )
            {
               if( i32Pass < 200 ) Thread.Yield(); else Thread.Sleep( 1 );
            }
         }
      }

      /// <summary>
      /// A process whose end ends the waits; 0 for none.
      /// </summary>
      public OsStatus.OsSts EventIncludeProcessId( ulong a_u64ProcessId )
      {
         m_i32ProcessId = (int)a_u64ProcessId;
         return OsStatus.OsSts.Success;
      }

      public OsStatus.OsSts EventClose()
      {
         if( m_eventwaithandle != null )
         {
            m_eventwaithandle.Close();
            m_eventwaithandle = null;
         }
         if( m_osmappedfile != null )
         {
            m_osmappedfile.Dispose();
            m_osmappedfile = null;
         }
         return OsStatus.OsSts.Success;
      }
   }
}
