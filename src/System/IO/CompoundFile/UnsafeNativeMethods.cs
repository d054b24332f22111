/*
 * Groups native declarations under ZLib: a status-code enum and two milcore.dll exports. Each
 * export takes a destination array, a source array and their lengths, and the destination length
 * is passed both ways.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security;
using System.Runtime.ConstrainedExecution;

namespace System.IO.CompoundFile
{
    internal class UnsafeNativeMethods
    {
        internal class ZLib
        {
            /// <summary>
            /// The values match zlib's return codes and are stored with sbyte as the underlying
            /// type.
            /// </summary>
            internal enum ErrorCodes : sbyte
            {
                Success  =  0,
                StreamEnd = 1,
                NeedDictionary = 2,
                ErrorNo = -1,
                StreamError = -2,
                DataError = -3,
                MemError = -4,
                BufError = -5,
                VersionError = -6
            };

            /// <summary>
            /// destLen is marshaled by reference as an unsigned 64-bit value, so the native side
            /// can both read it and write a new value back. sourceLen goes in only.
            /// </summary>
            [DllImport("milcore.dll", EntryPoint="ums_encode", CharSet=CharSet.Unicode)]
            internal static extern int ums_encode(
                                                    [Out] byte[] dest, 
                                                    [In, Out, MarshalAs(UnmanagedType.U8)] ref ulong destLen, 
                                                    [In] byte[] source, 
                                                    [In, MarshalAs(UnmanagedType.U8)] ulong sourceLen);

            /// <summary>
            /// Has the same shape and marshaling as ums_encode, including the two-way destLen.
            /// </summary>
            [DllImport("milcore.dll", EntryPoint = "ums_decode", CharSet = CharSet.Unicode)]
            internal static extern int ums_decode(
                                                    [Out] byte[] dest,
                                                    [In, Out, MarshalAs(UnmanagedType.U8)] ref ulong destLen,
                                                    [In] byte[] source,
                                                    [In, MarshalAs(UnmanagedType.U8)] ulong sourceLen);

        }
    }
}
