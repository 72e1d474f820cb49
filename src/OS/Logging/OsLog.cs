/*
 * Appends the process's log lines to a shared file and, through OsLogConsole, to the console as
 * well. Open sets the file and the debug level. Every writer funnels into Write, which builds the
 * prefixed line and appends it under one lock. Close stops file output, while console output goes
 * on. Debug messages are written only while the level is above zero.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace Velneto.LorsaTix.OS.Logging
{
   public enum Level
   {
      Info = 0,
      /// <summary>
      /// Error lines get "ERROR " before the message.
      /// </summary>
      Error
   }

   /// <summary>
   /// The process log: one file per unique name in the logs folder of the common directory. Each
   /// line carries the time, the process id and the method that called the log.
   /// </summary>
   public static class OsLog
   {
      static readonly object s_objLock = new object();
      static string s_strFilename;
      static int s_i32DebugLevel;

      /// <summary>
      /// One shared console writer; its Start decides whether lines also reach the console.
      /// </summary>
      public static OsLogConsole Console { get; } = new OsLogConsole();

      internal static void Open( string a_strUniqueName, int a_i32DebugLevel )
      {
         string strFolder = Path.Combine( OsCfg.GetLegacyRootCommonDirectory(), "logs" );
         Directory.CreateDirectory( strFolder );
         lock( s_objLock )
         {
            // Example: a unique name of svc gives svc.log in the logs folder.
            s_strFilename = Path.Combine( strFolder, a_strUniqueName + ".log" );
            s_i32DebugLevel = a_i32DebugLevel;
         }
      }

      internal static void Close()
      {
         lock( s_objLock )
         {
            // With no file name, Write still prints to the console but skips the file.
            s_strFilename = null;
         }
      }

      public static bool IsDebug()
      {
         return s_i32DebugLevel > 0;
      }

      public static void UpdateDebugSettings( int a_i32DebugLevel )
      {
         s_i32DebugLevel = a_i32DebugLevel;
         WriteMessage( "debug level: " + a_i32DebugLevel.ToString( CultureInfo.InvariantCulture ) );
      }

      public static void WriteMessage( string a_strMessage, Level a_level = Level.Info )
      {
         Write( a_strMessage, a_level, true, false );
      }

      public static void WriteDebugMessage( string a_strMessage, Level a_level = Level.Info )
      {
         if( IsDebug() )
         {
            Write( a_strMessage, a_level, true, false );
         }
      }

      /// <summary>
      /// Same as WriteMessage: the debug level is not checked.
      /// </summary>
      public static void WriteDebugMessageAlways( string a_strMessage, Level a_level = Level.Info )
      {
         Write( a_strMessage, a_level, true, false );
      }

      internal static void Write( string a_strMessage, Level a_level, bool a_blPrefix, bool a_blConsole )
      {
         string strLine = a_strMessage;
         if( a_blPrefix )
         {
            // The line holds the time to the millisecond, the process id in brackets, the calling
            // Type.Method, then the message.
            strLine = DateTime.Now.ToString( "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture )
                    + " [" + Process.GetCurrentProcess().Id.ToString( CultureInfo.InvariantCulture ) + "] "
                    + Caller() + ": " + ( a_level == Level.Error ? "ERROR " : "" ) + a_strMessage;
         }

         lock( s_objLock )
         {
            if( a_blConsole )
            {
               System.Console.WriteLine( strLine );
            }
            // Console output comes first, so it still works after Close.
            if( s_strFilename == null )
            {
               return;
            }
            // IO and access errors are swallowed, so writing a line never throws for them.
            try
            {
               // Each line is appended with its own open, so every process of the program can
               // share the file.
               using( var filestream = new FileStream( s_strFilename, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete ) )
               {
                  byte[] abLine = Encoding.UTF8.GetBytes( strLine + Environment.NewLine );
                  filestream.Write( abLine, 0, abLine.Length );
               }
            }
            catch( IOException )
            { }
            catch( UnauthorizedAccessException )
            { }
         }
      }

      static string Caller()
      {
         // Skips the frames of OsLog and OsLogConsole, so the prefix names the first method
         // outside them; with none found the name is empty.
         foreach( StackFrame stackframe in new StackTrace().GetFrames() )
         {
            var methodbase = stackframe.GetMethod();
            if( methodbase != null && methodbase.DeclaringType != typeof( OsLog ) && methodbase.DeclaringType != typeof( OsLogConsole ) )
            {
               return ( methodbase.DeclaringType == null ? "" : methodbase.DeclaringType.Name + "." ) + methodbase.Name;
            }
         }
         return "";
      }
   }

   /// <summary>
   /// The same log, and once started the console too.
   /// </summary>
   public class OsLogConsole
   {
      /// <summary>
      /// When true, each line written through this object also goes to the console.
      /// </summary>
      bool m_blStarted;

      public void Start()
      {
         m_blStarted = true;
      }

      public void Stop()
      {
         m_blStarted = false;
      }

      public void WriteMessage( string a_strMessage, bool a_blPrefix = true )
      {
         // With a_blPrefix false the message is written as it is, with no time, id or caller.
         OsLog.Write( a_strMessage, Level.Info, a_blPrefix, m_blStarted );
      }

      public void WriteDebugMessage( string a_strMessage )
      {
         if( OsLog.IsDebug() )
         {
            OsLog.Write( a_strMessage, Level.Info, true, m_blStarted );
         }
      }

      public void WriteDebugMessageAlways( string a_strMessage, bool a_blPrefix = true )
      {
         OsLog.Write( a_strMessage, Level.Info, a_blPrefix, m_blStarted );
      }
   }
}
