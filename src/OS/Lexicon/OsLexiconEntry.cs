using System;
using Velneto.LorsaTix.OS.Xml;

namespace Velneto.LorsaTix.OS.Lexicon
{
   public delegate int OsLexiconEventCallback( string a_strXml, int a_i32UserArg );

   public class OsLexiconEntry
   {
      public bool Load( string a_strModulePath, string a_strEntryName, string a_strFamily, string a_strModule ) { return false; }
      public OsXmlTask.Argument SetEventCallback( OsLexiconEventCallback a_callback, bool a_blMonitorButtonEvents, string a_strArgumentName, string a_strCallbackName, int a_i32UserArg ) { return null; }
      public OsXmlTask SendTask( OsXmlTask a_osxmltask ) { return new OsXmlTask(); }
      public void Unload() { }
   }
}
