using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Velneto.LorsaTix.OS.Logging;
using Velneto.LorsaTix.OS.Xml;

namespace Velneto.LorsaTix.OS.Lexicon
{
   /// <summary>
   /// A method the module calls back with an event: the event's XML and the user argument.
   /// </summary>
   [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
   public delegate int OsLexiconEventCallback( string a_strXml, int a_i32UserArg );

   /// <summary>
   /// One entry of a module (a DLL or shared library): task XML in, reply XML out. The C form is
   /// const char *Entry( const char *task ), the reply staying the module's until its next call.
   /// </summary>
   public class OsLexiconEntry
   {
      [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
      delegate IntPtr Entry( [MarshalAs( UnmanagedType.LPStr )] string a_strTask );

      const int RTLD_NOW = 2;

      [DllImport( "kernel32", EntryPoint = "LoadLibraryW", CharSet = CharSet.Unicode, SetLastError = true )]
      static extern IntPtr LoadLibrary( string a_strPath );
      [DllImport( "kernel32", CharSet = CharSet.Ansi, SetLastError = true )]
      static extern IntPtr GetProcAddress( IntPtr a_intptrModule, string a_strName );
      [DllImport( "kernel32", SetLastError = true )]
      static extern bool FreeLibrary( IntPtr a_intptrModule );

      [DllImport( "libdl.so.2", EntryPoint = "dlopen" )]
      static extern IntPtr dlopenLinux( string a_strPath, int a_i32Flags );
      [DllImport( "libdl.so.2", EntryPoint = "dlsym" )]
      static extern IntPtr dlsymLinux( IntPtr a_intptrModule, string a_strName );
      [DllImport( "libdl.so.2", EntryPoint = "dlclose" )]
      static extern int dlcloseLinux( IntPtr a_intptrModule );

      [DllImport( "/usr/lib/libSystem.dylib", EntryPoint = "dlopen" )]
      static extern IntPtr dlopenMac( string a_strPath, int a_i32Flags );
      [DllImport( "/usr/lib/libSystem.dylib", EntryPoint = "dlsym" )]
      static extern IntPtr dlsymMac( IntPtr a_intptrModule, string a_strName );
      [DllImport( "/usr/lib/libSystem.dylib", EntryPoint = "dlclose" )]
      static extern int dlcloseMac( IntPtr a_intptrModule );

      IntPtr m_intptrModule;
      Entry m_entry;
      string m_strName = "";
      // The callbacks handed to the module stay alive here until it is unloaded.
      readonly List<OsLexiconEventCallback> m_listCallbacks = new List<OsLexiconEventCallback>();

      public bool Load( string a_strModulePath, string a_strEntryName, string a_strFamily, string a_strModule )
      {
         m_strName = a_strFamily + "/" + a_strModule + " " + a_strModulePath + ":" + a_strEntryName;
         try
         {
            IntPtr intptrEntry = IntPtr.Zero;
            if( OsCfg.IsWindows() )
            {
               m_intptrModule = LoadLibrary( a_strModulePath );
               if( m_intptrModule != IntPtr.Zero ) intptrEntry = GetProcAddress( m_intptrModule, a_strEntryName );
            }
            else if( OsCfg.IsLinux() )
            {
               m_intptrModule = dlopenLinux( a_strModulePath, RTLD_NOW );
               if( m_intptrModule != IntPtr.Zero ) intptrEntry = dlsymLinux( m_intptrModule, a_strEntryName );
            }
            else
            {
               m_intptrModule = dlopenMac( a_strModulePath, RTLD_NOW );
               if( m_intptrModule != IntPtr.Zero ) intptrEntry = dlsymMac( m_intptrModule, a_strEntryName );
            }

            if( intptrEntry == IntPtr.Zero )
            {
               OsLog.WriteMessage( ( m_intptrModule == IntPtr.Zero ? "unable to open module: " : "unable to find entry: " ) + m_strName, Level.Error );
               Unload();
               return false;
            }
            m_entry = (Entry)Marshal.GetDelegateForFunctionPointer( intptrEntry, typeof( Entry ) );
         }
         catch( Exception ex )
         {
            OsLog.WriteMessage( "unable to load " + m_strName + ": " + ex.Message, Level.Error );
            Unload();
            return false;
         }
         OsLog.WriteDebugMessage( "loaded " + m_strName );
         return true;
      }

      /// <summary>
      /// The callback argument of a task; the module calls the method back with its events.
      /// </summary>
      public OsXmlTask.Argument SetEventCallback( OsLexiconEventCallback a_callback, bool a_blMonitorButtonEvents, string a_strArgumentName, string a_strCallbackName, int a_i32UserArg )
      {
         m_listCallbacks.Add( a_callback );
         return OsXmlTask.Argument.CreateCallback( a_strArgumentName, a_strCallbackName, Marshal.GetFunctionPointerForDelegate( a_callback ), new IntPtr( a_i32UserArg ), a_blMonitorButtonEvents );
      }

      /// <summary>
      /// Hands the task to the entry and reads its reply; the reply's status is Fail when the
      /// call fails or the reply can't be read.
      /// </summary>
      public OsXmlTask SendTask( OsXmlTask a_osxmltask )
      {
         var osxmltaskReply = new OsXmlTask();
         if( m_entry == null )
         {
            OsLog.WriteMessage( "module is not loaded: " + m_strName, Level.Error );
            return osxmltaskReply;
         }
         try
         {
            osxmltaskReply.FromXml( Marshal.PtrToStringAnsi( m_entry( a_osxmltask.ToXml() ) ) );
         }
         catch( Exception ex )
         {
            OsLog.WriteMessage( "task failed in " + m_strName + ": " + ex.Message, Level.Error );
            osxmltaskReply.ReplyStatus = OsXmlTask.Status.Fail;
         }
         return osxmltaskReply;
      }

      public void Unload()
      {
         if( m_intptrModule != IntPtr.Zero )
         {
            if( OsCfg.IsWindows() )
            {
               FreeLibrary( m_intptrModule );
            }
            else if( OsCfg.IsLinux() )
            {
               dlcloseLinux( m_intptrModule );
            }
            else
            {
               dlcloseMac( m_intptrModule );
            }
            m_intptrModule = IntPtr.Zero;
         }
         m_entry = null;
         m_listCallbacks.Clear();
      }
   }
}
