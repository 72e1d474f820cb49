/*
 * Gathers process-wide settings and platform checks. OsServicesStart reads the log settings from
 * an XML string and opens the log. OsServicesStop disposes the watchers made by ConstIniMonitor
 * before closing the log. Settings come from const.ini, a key=value file in the common directory
 * that is read afresh on each lookup. The platform checks choose between Windows, macOS and other
 * Unix systems for the native calls in the OS code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Win32;

using Velneto.LorsaTix.OS.Logging;

namespace Velneto.LorsaTix.OS
{
   public static class OsCfg
   {
      /// <summary>
      /// The manufacturer's folder, under the machine-wide application data folder and in the
      /// install path.
      /// </summary>
      public const string MfgDir = "Velneto";

      /// <summary>
      /// Example: a UseUsersFolder value of 3 sets both flags, while 1 sets MODE_ENABLED only.
      /// </summary>
      [Flags]
      public enum UseUsersFolderBitfields
      {
         MODE_ENABLED = 0x1,
         MODE_FLAG_V4COMPAT = 0x2
      }

      /// <summary>
      /// Kept so OsServicesStop can dispose them; guarded by locking the list itself.
      /// </summary>
      static readonly List<FileSystemWatcher> s_listConstIniWatchers = new List<FileSystemWatcher>();

      /// <summary>
      /// Reads the process settings (uniquename, entity, loglevel) and opens the log.
      /// </summary>
      public static void OsServicesStart( string a_strXml )
      {
         int i32LogLevel;
         // A missing or non-numeric loglevel leaves 0, which turns debug messages off.
         int.TryParse( XmlGetContent( a_strXml, "loglevel" ), NumberStyles.Integer, CultureInfo.InvariantCulture, out i32LogLevel );
         OsLog.Open( XmlGetContent( a_strXml, "uniquename" ), i32LogLevel );
         OsLog.WriteDebugMessage( "entity: " + XmlGetContent( a_strXml, "entity" ) );
      }

      public static void OsServicesStop()
      {
         lock( s_listConstIniWatchers )
         {
            foreach( FileSystemWatcher filesystemwatcher in s_listConstIniWatchers )
            {
               filesystemwatcher.Dispose();
            }
            s_listConstIniWatchers.Clear();
         }
         OsLog.Close();
      }

      public static string GetLegacyRootCommonDirectory()
      {
         string strPath = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData ), MfgDir );
         // Created on every call, so callers can write under it straight away.
         Directory.CreateDirectory( strPath );
         return strPath;
      }

      /// <summary>
      /// The users-folder mode from the UseUsersFolder line of const.ini; 0 when there is none.
      /// </summary>
      public static UseUsersFolderBitfields UseUsersFolder( bool a_blIsService )
      {
         int i32Mode;
         // A missing file, key or non-numeric value parses to 0, with no flags set.
         int.TryParse( ConstIniGet( "UseUsersFolder" ), NumberStyles.Integer, CultureInfo.InvariantCulture, out i32Mode );
         OsLog.WriteDebugMessage( "use users folder (" + ( a_blIsService ? "service" : "desktop" ) + "): " + i32Mode.ToString( CultureInfo.InvariantCulture ) );
         return (UseUsersFolderBitfields)i32Mode;
      }

      static string ConstIniGet( string a_strName )
      {
         string strFile = Path.Combine( GetLegacyRootCommonDirectory(), "const.ini" );
         try
         {
            foreach( string strLine in File.ReadAllLines( strFile ) )
            {
               int i32Equal = strLine.IndexOf( '=' );
               // The key is the trimmed text before the first '=' and matches regardless of case,
               // and a line starting with '=' is skipped. Example: " useusersfolder = 3" gives
               // "3".
               if( i32Equal > 0 && string.Equals( strLine.Substring( 0, i32Equal ).Trim(), a_strName, StringComparison.OrdinalIgnoreCase ) )
               {
                  return strLine.Substring( i32Equal + 1 ).Trim();
               }
            }
         }
         catch( FileNotFoundException )
         { }
         catch( IOException ex )
         {
            // A missing file returns "" without a log entry, since FileNotFoundException is caught
            // first; other IO errors are logged.
            OsLog.WriteMessage( "unable to read " + strFile + ": " + ex.Message, Level.Error );
         }
         return "";
      }

      /// <summary>
      /// Calls back with a message whenever const.ini in the common directory changes.
      /// </summary>
      public static void ConstIniMonitor( Action<string> a_actionCallback )
      {
         var filesystemwatcher = new FileSystemWatcher( GetLegacyRootCommonDirectory(), "const.ini" );
         // Every event goes through this handler, so an exception from the callback is logged
         // instead of escaping it.
         FileSystemEventHandler filesystemeventhandler = ( sender, e ) =>
         {
            try
            {
               a_actionCallback( e.FullPath + " " + e.ChangeType );
            }
            catch( Exception ex )
            {
               OsLog.WriteMessage( "const.ini callback failed: " + ex.Message, Level.Error );
            }
         };
         filesystemwatcher.Changed += filesystemeventhandler;
         filesystemwatcher.Created += filesystemeventhandler;
         filesystemwatcher.Deleted += filesystemeventhandler;
         // Renamed takes a different handler type, so it is wrapped; its arguments are still
         // FileSystemEventArgs.
         filesystemwatcher.Renamed += ( sender, e ) => filesystemeventhandler( sender, e );
         filesystemwatcher.EnableRaisingEvents = true;
         lock( s_listConstIniWatchers )
         {
            s_listConstIniWatchers.Add( filesystemwatcher );
         }
      }

      /// <summary>
      /// The text between the first &lt;tag&gt; and the &lt;/tag&gt; after it; "" when there is none.
      /// </summary>
      public static string XmlGetContent( string a_strXml, string a_strTag )
      {
         if( string.IsNullOrEmpty( a_strXml ) )
         {
            return "";
         }
         string strOpen = "<" + a_strTag + ">";
         int i32Start = a_strXml.IndexOf( strOpen, StringComparison.Ordinal );
         if( i32Start < 0 )
         {
            return "";
         }
         i32Start += strOpen.Length;
         int i32End = a_strXml.IndexOf( "</" + a_strTag + ">", i32Start, StringComparison.Ordinal );
         // Example: "<a><b>x</b></a>" with tag b gives "x"; an open tag with no close after it
         // gives "".
         return i32End < 0 ? "" : a_strXml.Substring( i32Start, i32End - i32Start );
      }

      public static bool IsWindows()
      {
         return Environment.OSVersion.Platform == PlatformID.Win32NT;
      }

      public static bool IsMacOsX()
      {
         // Besides PlatformID.MacOSX, a Unix platform counts as macOS when
         // /System/Library/CoreServices exists.
         return Environment.OSVersion.Platform == PlatformID.MacOSX
             || ( Environment.OSVersion.Platform == PlatformID.Unix && Directory.Exists( "/System/Library/CoreServices" ) );
      }

      public static bool IsLinux()
      {
         // Any Unix that isn't taken as macOS counts as Linux.
         return Environment.OSVersion.Platform == PlatformID.Unix && !IsMacOsX();
      }

      /// <summary>
      /// True only on a server edition of Windows.
      /// </summary>
      public static bool PcIsServerSystem()
      {
         if( !IsWindows() )
         {
            return false;
         }
         using( RegistryKey registrykey = Registry.LocalMachine.OpenSubKey( @"SOFTWARE\Microsoft\Windows NT\CurrentVersion" ) )
         {
            string strType = registrykey == null ? null : registrykey.GetValue( "InstallationType" ) as string;
            // The InstallationType value must start with Server; a missing key or value gives
            // false.
            return strType != null && strType.StartsWith( "Server", StringComparison.OrdinalIgnoreCase );
         }
      }
   }
}
