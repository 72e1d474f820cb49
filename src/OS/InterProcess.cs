/*
 * Passes short requests between running processes through folders on disk. A sender lists a mode's
 * mailbox folders, deletes those whose process is gone, and writes one file into each live one. A
 * reader polls its own mailbox on a background thread and hands each request to its callback in
 * the order sent. StartReader must run before requests can arrive; Stop ends the thread and
 * deletes the mailbox, so senders no longer find it.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

using Velneto.LorsaTix.OS.Logging;

namespace Velneto.LorsaTix.OS
{
   /// <summary>
   /// Its name is the folder under interprocess that holds the mailboxes of that mode.
   /// </summary>
   public enum InterProcessMode
   {
      Unknown,
      Desktop,
      Service
   }

   public enum InterProcessAction
   {
      Unknown,
      Debug,
      Start,
      Pause,
      Stop
   }

   public enum InterProcessDestination
   {
      All,
      AllButUs
   }

   /// <summary>
   /// Requests between the running processes of the program. Each reader has a mailbox folder,
   /// interprocess/&lt;mode&gt;/&lt;pid&gt;_&lt;id&gt; in the common directory; a request is a file there
   /// holding the action's name, a new line and the data.
   /// </summary>
   public class InterProcess
   {
      Thread m_thread;
      string m_strFolder;
      readonly ManualResetEvent m_eventStop = new ManualResetEvent( false );

      static string ModeFolder( InterProcessMode a_mode )
      {
         return Path.Combine( OsCfg.GetLegacyRootCommonDirectory(), "interprocess", a_mode.ToString() );
      }

      /// <summary>
      /// Delivers the request to every running reader of the mode, or to all but this process's;
      /// false when it can't be delivered.
      /// </summary>
      public static bool Send( InterProcessMode a_mode, InterProcessDestination a_destination, InterProcessAction a_action, string a_strData )
      {
         bool blDelivered = true;
         int i32Us = Process.GetCurrentProcess().Id;
         string strModeFolder = ModeFolder( a_mode );
         // No mode folder yet means no readers, and Send then returns true.
         string[] astrReaders = Directory.Exists( strModeFolder ) ? Directory.GetDirectories( strModeFolder ) : new string[ 0 ];
         foreach( string strReader in astrReaders )
         {
            int i32Pid;
            // The id is the part of the mailbox name before the first underscore, as StartReader
            // writes it.
            int.TryParse( Path.GetFileName( strReader ).Split( '_' )[ 0 ], NumberStyles.Integer, CultureInfo.InvariantCulture, out i32Pid );
            if( a_destination == InterProcessDestination.AllButUs && i32Pid == i32Us )
            {
               continue;
            }
            try
            {
               if( !ProcessRuns( i32Pid ) )
               {
                  OsLog.WriteDebugMessage( "removing the mailbox of a process that is gone: " + strReader );
                  Directory.Delete( strReader, true );
                  continue;
               }
               // Written under another name first, so that the reader never sees half a request.
               string strRequest = Path.Combine( strReader, DateTime.UtcNow.Ticks.ToString( "D20", CultureInfo.InvariantCulture ) + "_" + Guid.NewGuid().ToString( "N" ) );
               // The name starts with the tick count padded to 20 digits, so ordinal name order
               // matches sending order, which Read relies on; the guid keeps two requests from the
               // same tick apart.
               File.WriteAllText( strRequest + ".tmp", a_action.ToString() + "\n" + a_strData );
               File.Move( strRequest + ".tmp", strRequest + ".req" );
            }
            catch( Exception ex )
            {
               OsLog.WriteMessage( "unable to send " + a_action + " to " + strReader + ": " + ex.Message, Level.Error );
               // One failed mailbox makes the result false, but the others still get the request.
               blDelivered = false;
            }
         }
         OsLog.WriteDebugMessage( "sent " + a_action + " to " + a_mode + " (" + a_destination + ")" );
         return blDelivered;
      }

      internal static bool ProcessRuns( int a_i32Pid )
      {
         try
         {
            using( Process process = Process.GetProcessById( a_i32Pid ) )
            {
               return !process.HasExited;
            }
         }
         catch( ArgumentException )
         {
            return false;
         }
      }

      /// <summary>
      /// Starts reading the requests sent to the mode; each one's action and data go to the callback.
      /// </summary>
      public bool StartReader( InterProcessMode a_mode, Action<InterProcessAction, string> a_callback )
      {
         try
         {
            // The guid makes the mailbox unique, so one process can run several readers of a mode.
            m_strFolder = Path.Combine( ModeFolder( a_mode ), Process.GetCurrentProcess().Id.ToString( CultureInfo.InvariantCulture ) + "_" + Guid.NewGuid().ToString( "N" ) );
            Directory.CreateDirectory( m_strFolder );
         }
         catch( Exception ex )
         {
            OsLog.WriteMessage( "unable to create the mailbox for " + a_mode + ": " + ex.Message, Level.Error );
            return false;
         }
         // Clears a stop left by an earlier Stop, so the same object can read again.
         m_eventStop.Reset();
         m_thread = new Thread( () => Read( a_callback ) );
         m_thread.IsBackground = true;
         m_thread.Start();
         return true;
      }

      void Read( Action<InterProcessAction, string> a_callback )
      {
         // Polls every 100 ms; once the stop event is set the wait returns at once and the loop
         // ends without a further pass.
         do
         {
            try
            {
               // Only .req files are read, so a request still being written as .tmp waits until
               // its move.
               foreach( string strRequest in Directory.GetFiles( m_strFolder, "*.req" ).OrderBy( s => s, StringComparer.Ordinal ) )
               {
                  // Splitting into at most two parts keeps line breaks inside the data.
                  string[] astrRequest = File.ReadAllText( strRequest ).Split( new[] { '\n' }, 2 );
                  // Deleting before the callback means each request is handled at most once, even
                  // if the callback throws; the rest of that pass then waits for the next one.
                  File.Delete( strRequest );
                  InterProcessAction action;
                  // Enum.TryParse also accepts numbers, so "7" parses but is not defined and
                  // becomes Unknown.
                  if( !Enum.TryParse( astrRequest[ 0 ], out action ) || !Enum.IsDefined( typeof( InterProcessAction ), action ) )
                  {
                     action = InterProcessAction.Unknown;
                  }
                  a_callback( action, astrRequest.Length > 1 ? astrRequest[ 1 ] : "" );
               }
            }
            catch( Exception ex )
            {
               OsLog.WriteMessage( "unable to read requests: " + ex.Message, Level.Error );
            }
         } while( !m_eventStop.WaitOne( 100 ) );
      }

      /// <summary>
      /// Ends the reading and removes the mailbox.
      /// </summary>
      public void Stop()
      {
         if( m_thread == null )
         {
            return;
         }
         m_eventStop.Set();
         // A Stop called from the callback runs on the reader thread itself, which cannot wait for
         // its own end.
         if( m_thread != Thread.CurrentThread )
         {
            m_thread.Join();
         }
         m_thread = null;
         try
         {
            // Unread requests go with the mailbox, and later Sends no longer list it.
            Directory.Delete( m_strFolder, true );
         }
         catch( IOException ex )
         {
            OsLog.WriteMessage( "unable to remove the mailbox " + m_strFolder + ": " + ex.Message, Level.Error );
         }
      }
   }
}
