/*
 * Hands out and takes back untyped blocks of unmanaged memory.
 */
namespace yyAccess
{
    using System;
    using System.Runtime.InteropServices;

    internal class Module1
    {
        public static unsafe void* bxx(uint size)
        {
            return (void*)Marshal.AllocHGlobal((nint)size);
        }

        public static unsafe void bvj(void* block)
        {
            // Free each block from bxx once; its contents start uninitialized.
            Marshal.FreeHGlobal((IntPtr)block);
        }
    }
}
