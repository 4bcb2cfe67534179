/*
 * Turns raw bytes into a struct by copying Marshal.SizeOf bytes from the offset into unmanaged
 * memory and letting the marshaller lay them out, with fields taken in the machine's byte order.
 */
using System;
using System.Runtime.InteropServices;

namespace MelviRix.Utility
{
    public static class StructBytesConvertor
    {
        /// <summary>
        /// The struct whose marshalled bytes start at offset in buf.
        /// </summary>
        public static T BytesToStruct<T>(byte[] buf, int offset) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(buf, offset, ptr, size);
                return Marshal.PtrToStructure<T>(ptr);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
    }
}
