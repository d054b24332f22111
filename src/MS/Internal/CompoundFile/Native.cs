/*
 * Declarations of the operating system's structured-storage interfaces that the compound-file
 * classes reach the storage through, and of the entry points that create or open a storage in
 * a file or on an ILockBytes. The storage engine behind them is supplied by the host; element
 * names are internal names, and errors other than a missing element are raised as exceptions.
 */
namespace MS.Internal.CompoundFile
{
    using System;
    using System.Runtime.InteropServices.ComTypes;

    internal static partial class Native
    {
        // grfMode access and creation flags
        internal const int STGM_READ = 0x00000000;
        internal const int STGM_WRITE = 0x00000001;
        internal const int STGM_READWRITE = 0x00000002;
        internal const int STGM_SHARE_EXCLUSIVE = 0x00000010;
        internal const int STGM_CREATE = 0x00001000;

        // STATSTG.type values
        internal const int STGTY_STORAGE = 1;
        internal const int STGTY_STREAM = 2;

        // Returned by the Open methods when the element does not exist
        internal const int S_OK = 0;
        internal const int STG_E_FILENOTFOUND = unchecked((int)0x80030002);

        internal static partial void StgCreateDocfile(string pwcsName, int grfMode, int reserved, out SecuritySuppressedIStorage ppstgOpen);

        internal static partial void StgOpenStorage(string pwcsName, SecuritySuppressedIStorage pstgPriority, int grfMode, IntPtr snbExclude, int reserved, out SecuritySuppressedIStorage ppstgOpen);

        internal static partial void StgCreateDocfileOnILockBytes(ILockBytes plkbyt, int grfMode, int reserved, out SecuritySuppressedIStorage ppstgOpen);

        internal static partial void StgOpenStorageOnILockBytes(ILockBytes plkbyt, SecuritySuppressedIStorage pstgPriority, int grfMode, IntPtr snbExclude, int reserved, out SecuritySuppressedIStorage ppstgOpen);

        // A property set kept in a stream: a new empty one, or the one the stream holds.
        internal static partial void StgCreatePropStg(SecuritySuppressedIStream pUnk, ref Guid fmtid, ref Guid pclsid, int grfFlags, int dwReserved, out SecuritySuppressedIPropertyStorage ppPropStg);

        internal static partial void StgOpenPropStg(SecuritySuppressedIStream pUnk, ref Guid fmtid, int grfFlags, int dwReserved, out SecuritySuppressedIPropertyStorage ppPropStg);

        internal interface SecuritySuppressedIStorage
        {
            void CreateStream(string pwcsName, int grfMode, int reserved1, int reserved2, out SecuritySuppressedIStream ppstm);

            int OpenStream(string pwcsName, IntPtr reserved1, int grfMode, int reserved2, out SecuritySuppressedIStream ppstm);

            void CreateStorage(string pwcsName, int grfMode, int reserved1, int reserved2, out SecuritySuppressedIStorage ppstg);

            int OpenStorage(string pwcsName, SecuritySuppressedIStorage pstgPriority, int grfMode, IntPtr snbExclude, int reserved, out SecuritySuppressedIStorage ppstg);

            void Commit(int grfCommitFlags);

            void EnumElements(int reserved1, IntPtr reserved2, int reserved3, out IEnumSTATSTG ppenum);

            void DestroyElement(string pwcsName);

            // Drops this reference; releasing the root closes the file.
            void Release();
        }

        internal interface SecuritySuppressedIStream
        {
            void Read(byte[] pv, int cb, out int pcbRead);

            void Write(byte[] pv, int cb, out int pcbWritten);

            void Seek(long dlibMove, int dwOrigin, out long plibNewPosition);

            void SetSize(long libNewSize);

            void Commit(int grfCommitFlags);

            void Stat(out STATSTG pstatstg, int grfStatFlag);

            void Release();
        }

        // Properties named by string and holding strings; a property that is not set reads null.
        internal interface SecuritySuppressedIPropertyStorage
        {
            void ReadMultiple(int cpspec, string[] rgpspec, string[] rgpropvar);

            void WriteMultiple(int cpspec, string[] rgpspec, string[] rgpropvar, int propidNameFirst);

            // Writes the properties to the stream that holds the set.
            void Commit(int grfCommitFlags);
        }

        internal interface IEnumSTATSTG
        {
            // Fills rgelt with up to celt entries; fewer than celt means the end was reached.
            void Next(int celt, STATSTG[] rgelt, out int pceltFetched);
        }

        internal interface ILockBytes
        {
            void ReadAt(UInt64 offset, Byte[] pv, int cb, out int pcbRead);

            void WriteAt(UInt64 offset, Byte[] pv, int cb, out int pcbWritten);

            void Flush();

            void SetSize(UInt64 cb);

            void LockRegion(UInt64 libOffset, UInt64 cb, int dwLockType);

            void UnlockRegion(UInt64 libOffset, UInt64 cb, int dwLockType);

            void Stat(out STATSTG pstatstg, int grfStatFlag);
        }
    }
}
