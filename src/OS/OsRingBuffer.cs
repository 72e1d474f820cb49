using System;

namespace Velneto.LorsaTix.OS
{
   public class OsRingBuffer
   {
      public OsStatus.OsSts Connect( string a_strFilename, bool a_blWriter ) { return OsStatus.OsSts.Fail; }
      public OsStatus.OsSts Read( byte[] a_abData, int a_i32Offset, int a_i32Size, ref int a_i32Bytes, ref int a_i32Left ) { return OsStatus.OsSts.Fail; }
      public OsStatus.OsSts Write( byte[] a_abData, int a_i32Offset, int a_i32Size, ref int a_i32Bytes ) { return OsStatus.OsSts.Fail; }
      public OsStatus.OsSts UserAreaRead( ref object a_objStruct, Type a_type, ref int a_i32Size ) { return OsStatus.OsSts.Fail; }
      public OsStatus.OsSts UserAreaWrite( object a_objStruct, int a_i32Size, ref int a_i32Written ) { return OsStatus.OsSts.Fail; }
      public void Close() { }
   }
}
