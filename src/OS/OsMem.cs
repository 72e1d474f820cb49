using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Threading;

namespace Velneto.LorsaTix.OS
{
   public static class OsMem
   {
      /// <summary>
      /// The unmanaged size of a struct, as it is copied into shared memory.
      /// </summary>
      public static int SizeOf( object a_objStruct )
      {
         return Marshal.SizeOf( a_objStruct );
      }

      /// <summary>
      /// Takes the lock word for this process, spinning briefly; false while another holds it.
      /// </summary>
      internal static unsafe bool TryLock( byte* a_pbLock )
      {
         var spinwait = new SpinWait();
         for( int i = 0; i < 200; i++ )
         {
            if( Interlocked.CompareExchange( ref *(int*)a_pbLock, 1, 0 ) == 0 )
            {
               return true;
            }
            spinwait.SpinOnce();
         }
         return false;
      }

      internal static unsafe void Unlock( byte* a_pbLock )
      {
         Interlocked.Exchange( ref *(int*)a_pbLock, 0 );
      }
   }

   /// <summary>
   /// A file mapped into memory that other processes map too; created, zero-filled, when missing.
   /// </summary>
   internal sealed unsafe class OsMappedFile : IDisposable
   {
      MemoryMappedFile m_memorymappedfile;
      MemoryMappedViewAccessor m_memorymappedviewaccessor;

      public byte* Pointer { get; private set; }

      public OsMappedFile( string a_strPath, long a_i64Size )
      {
         using( var filestream = new FileStream( a_strPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete ) )
         {
            if( filestream.Length < a_i64Size )
            {
               filestream.SetLength( a_i64Size );
            }
         }
         m_memorymappedfile = MemoryMappedFile.CreateFromFile( a_strPath, FileMode.Open, null, 0, MemoryMappedFileAccess.ReadWrite );
         m_memorymappedviewaccessor = m_memorymappedfile.CreateViewAccessor();
         byte* pb = null;
         m_memorymappedviewaccessor.SafeMemoryMappedViewHandle.AcquirePointer( ref pb );
         Pointer = pb + m_memorymappedviewaccessor.PointerOffset;
      }

      public void Dispose()
      {
         if( m_memorymappedviewaccessor != null )
         {
            m_memorymappedviewaccessor.SafeMemoryMappedViewHandle.ReleasePointer();
            m_memorymappedviewaccessor.Dispose();
            m_memorymappedfile.Dispose();
            m_memorymappedviewaccessor = null;
            Pointer = null;
         }
      }
   }
}
