using System.IO;

namespace Velneto.LorsaTix.OS
{
   public static class OsFile
   {
      /// <summary>
      /// The path with this platform's separators; a path of this platform comes back unchanged.
      /// </summary>
      public static string PathSet( string a_strPath )
      {
         if( string.IsNullOrEmpty( a_strPath ) )
         {
            return a_strPath;
         }
         char chOther = Path.DirectorySeparatorChar == '/' ? '\\' : '/';
         return a_strPath.Replace( chOther, Path.DirectorySeparatorChar );
      }

      public static string PathAppend( string a_strPath, string a_strMore )
      {
         return Path.Combine( PathSet( a_strPath ), PathSet( a_strMore ) );
      }

      /// <summary>
      /// The last part of the path, after either kind of separator.
      /// </summary>
      public static string PathSplit( string a_strPath )
      {
         return a_strPath.Substring( a_strPath.LastIndexOfAny( new[] { '/', '\\' } ) + 1 );
      }
   }
}
