/*
 * Two processes share a ring buffer held in a mapped file. Connect maps the file through
 * OsMappedFile, and the reading side then calls Read while the writing side calls Write. Every
 * read, write and user-area copy first takes the lock word at the start of the file with
 * OsMem.TryLock, and returns Busy if it can't get it. The read and write positions are 64-bit
 * totals that only grow. Their difference is the number of bytes waiting, and each one taken
 * modulo the ring size gives its index into the ring.
 */
using System;
using System.Runtime.InteropServices;

using Velneto.LorsaTix.OS.Logging;

namespace Velneto.LorsaTix.OS
{
   /// <summary>
   /// A ring buffer in a memory-mapped file shared by a writing and a reading process. The file
   /// holds a header (the lock word, the ring's size, the read and write positions counted from
   /// the start, the user area's size), a user area for one struct, and the ring.
   /// </summary>
   public unsafe class OsRingBuffer
   {
      /// <summary>
      /// The header puts ints at offsets 0, 4 and 24 and longs at 8 and 16. The user area runs from
      /// 32 to 288, and the ring starts at offset 288.
      /// </summary>
      const int c_i32LockOffset = 0;
      const int c_i32RingSizeOffset = 4;
      const int c_i32ReadOffset = 8;
      const int c_i32WriteOffset = 16;
      const int c_i32UserSizeOffset = 24;
      const int c_i32UserAreaOffset = 32;
      const int c_i32UserAreaSize = 256;
      const int c_i32RingOffset = c_i32UserAreaOffset + c_i32UserAreaSize;
      const int c_i32RingSize = 0x10000;

      OsMappedFile m_osmappedfile;
      byte* m_pb;
      /// <summary>
      /// Both sides take the ring size from the header, so they use whatever value the first side
      /// wrote.
      /// </summary>
      int m_i32RingSize;
      bool m_blWriter;

      /// <summary>
      /// Maps the file, creating it when missing; a_blWriter is the side that writes.
      /// </summary>
      public OsStatus.OsSts Connect( string a_strFilename, bool a_blWriter )
      {
         try
         {
            // The file is mapped at 288 + 65536 = 65824 bytes. OsMappedFile lengthens a shorter
            // file but never shortens a longer one.
            m_osmappedfile = new OsMappedFile( a_strFilename, c_i32RingOffset + c_i32RingSize );
         }
         catch( Exception ex )
         {
            OsLog.WriteMessage( "unable to map " + a_strFilename + ": " + ex.Message, Level.Error );
            return OsStatus.OsSts.Fail;
         }
         m_pb = m_osmappedfile.Pointer;
         m_blWriter = a_blWriter;

         // A new file is all zeroes: whichever side comes first writes the sizes.
         if( *(int*)( m_pb + c_i32RingSizeOffset ) == 0 )
         {
            *(int*)( m_pb + c_i32UserSizeOffset ) = c_i32UserAreaSize;
            *(int*)( m_pb + c_i32RingSizeOffset ) = c_i32RingSize;
         }
         m_i32RingSize = *(int*)( m_pb + c_i32RingSizeOffset );
         return OsStatus.OsSts.Success;
      }

      /// <summary>
      /// Copies what is there, up to a_i32Size; a_i32Left is what stays in the ring.
      /// </summary>
      public OsStatus.OsSts Read( byte[] a_abData, int a_i32Offset, int a_i32Size, ref int a_i32Bytes, ref int a_i32Left )
      {
         if( m_pb == null || m_blWriter )
         {
            OsLog.WriteMessage( "ring buffer is not connected for reading", Level.Error );
            return OsStatus.OsSts.Fail;
         }
         if( !OsMem.TryLock( m_pb + c_i32LockOffset ) )
         {
            return OsStatus.OsSts.Busy;
         }
         try
         {
            long i64Read = *(long*)( m_pb + c_i32ReadOffset );
            // Worked example: with read 65500 and write 65600, 100 bytes are waiting. A request
            // for 60 gives a_i32Bytes 60 and a_i32Left 40.
            long i64Available = *(long*)( m_pb + c_i32WriteOffset ) - i64Read;
            a_i32Bytes = (int)Math.Min( i64Available, a_i32Size );
            a_i32Left = (int)( i64Available - a_i32Bytes );
            // When nothing is waiting, both out values are 0 by this point.
            if( i64Available == 0 )
            {
               return OsStatus.OsSts.NoData;
            }
            // A copy can cross the end of the ring. With read 65500, position is 65500 and the
            // first copy is min(60, 36) = 36 bytes. The remaining 24 bytes come from the start of
            // the ring. When there is no wrap, the second copy has length 0.
            int i32Position = (int)( i64Read % m_i32RingSize );
            int i32First = Math.Min( a_i32Bytes, m_i32RingSize - i32Position );
            byte* pbRing = m_pb + c_i32RingOffset;
            // The read position moves forward only after both copies succeed. If a copy throws,
            // the position is left as it was.
            Marshal.Copy( (IntPtr)( pbRing + i32Position ), a_abData, a_i32Offset, i32First );
            Marshal.Copy( (IntPtr)pbRing, a_abData, a_i32Offset + i32First, a_i32Bytes - i32First );
            *(long*)( m_pb + c_i32ReadOffset ) = i64Read + a_i32Bytes;
            return OsStatus.OsSts.Success;
         }
         finally
         {
            // The lock is released in finally, so an exception inside the copy doesn't leave the
            // other process locked out.
            OsMem.Unlock( m_pb + c_i32LockOffset );
         }
      }

      /// <summary>
      /// Copies as much as fits; NoData when the ring is full.
      /// </summary>
      public OsStatus.OsSts Write( byte[] a_abData, int a_i32Offset, int a_i32Size, ref int a_i32Bytes )
      {
         if( m_pb == null || !m_blWriter )
         {
            OsLog.WriteMessage( "ring buffer is not connected for writing", Level.Error );
            return OsStatus.OsSts.Fail;
         }
         if( !OsMem.TryLock( m_pb + c_i32LockOffset ) )
         {
            return OsStatus.OsSts.Busy;
         }
         try
         {
            long i64Write = *(long*)( m_pb + c_i32WriteOffset );
            // Free space is the ring size minus the bytes still unread. With write 70000 and read
            // 10000, 60000 bytes are unread, leaving 65536 - 60000 = 5536 free.
            long i64Free = m_i32RingSize - ( i64Write - *(long*)( m_pb + c_i32ReadOffset ) );
            a_i32Bytes = (int)Math.Min( i64Free, a_i32Size );
            // A full ring returns NoData with a_i32Bytes set to 0.
            if( i64Free == 0 )
            {
               return OsStatus.OsSts.NoData;
            }
            // This is the same two-part split as Read, with the part after the wrap written at the
            // start of the ring.
            int i32Position = (int)( i64Write % m_i32RingSize );
            int i32First = Math.Min( a_i32Bytes, m_i32RingSize - i32Position );
            byte* pbRing = m_pb + c_i32RingOffset;
            Marshal.Copy( a_abData, a_i32Offset, (IntPtr)( pbRing + i32Position ), i32First );
            Marshal.Copy( a_abData, a_i32Offset + i32First, (IntPtr)pbRing, a_i32Bytes - i32First );
            *(long*)( m_pb + c_i32WriteOffset ) = i64Write + a_i32Bytes;
            return OsStatus.OsSts.Success;
         }
         finally
         {
            OsMem.Unlock( m_pb + c_i32LockOffset );
         }
      }

      /// <summary>
      /// The struct in the user area, as a_type; zeroes until one was written.
      /// </summary>
      public OsStatus.OsSts UserAreaRead( ref object a_objStruct, Type a_type, ref int a_i32Size )
      {
         object objStruct = null;
         // The marshaled size is reported before any check, so the caller learns the needed size
         // even when the call returns Fail.
         a_i32Size = Marshal.SizeOf( a_type );
         OsStatus.OsSts osSts = UserArea( a_i32Size, () => objStruct = Marshal.PtrToStructure( (IntPtr)( m_pb + c_i32UserAreaOffset ), a_type ) );
         if( osSts == OsStatus.OsSts.Success )
         {
            // a_objStruct is replaced only on Success and is left untouched on Busy or Fail.
            a_objStruct = objStruct;
         }
         return osSts;
      }

      public OsStatus.OsSts UserAreaWrite( object a_objStruct, int a_i32Size, ref int a_i32Written )
      {
         // a_i32Written is set to the requested size whatever status follows.
         a_i32Written = a_i32Size;
         return UserArea( a_i32Size, () => Marshal.StructureToPtr( a_objStruct, (IntPtr)( m_pb + c_i32UserAreaOffset ), false ) );
      }

      OsStatus.OsSts UserArea( int a_i32Size, Action a_actionCopy )
      {
         // The size limit comes from the header word, not the constant. There is no reader or
         // writer check here, so either side can read or write the user area.
         if( m_pb == null || a_i32Size > *(int*)( m_pb + c_i32UserSizeOffset ) )
         {
            OsLog.WriteMessage( "user area is not connected or too small for " + a_i32Size + " bytes", Level.Error );
            return OsStatus.OsSts.Fail;
         }
         if( !OsMem.TryLock( m_pb + c_i32LockOffset ) )
         {
            return OsStatus.OsSts.Busy;
         }
         try
         {
            a_actionCopy();
            return OsStatus.OsSts.Success;
         }
         finally
         {
            OsMem.Unlock( m_pb + c_i32LockOffset );
         }
      }

      /// <summary>
      /// After Close, m_pb is null, so Read, Write and the user-area calls return Fail. The file
      /// itself stays on disk.
      /// </summary>
      public void Close()
      {
         if( m_osmappedfile != null )
         {
            m_osmappedfile.Dispose();
            m_osmappedfile = null;
            m_pb = null;
         }
      }
   }
}
