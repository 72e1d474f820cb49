using System.Runtime.InteropServices;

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
   }
}
