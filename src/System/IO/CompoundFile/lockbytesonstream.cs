/*
 * Presents a seekable managed stream to the native compound file code as its byte store. Each read
 * and write seeks to the absolute offset the caller gives before acting, so no position is kept
 * between calls. Size changes and flushes pass straight to the stream. Region locking is refused,
 * and Stat fills in only the stream's length, the lock-bytes type and no supported locks.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using MS.Internal.CompoundFile;

namespace System.IO.CompoundFile
{
    //  Exposes a seekable Stream through the ILockBytes interface so that
    //  the native compound file implementation can use it as its backing store.
    internal class LockBytesOnStream : Native.ILockBytes
    {
        internal LockBytesOnStream(Stream underlyingStream)
        {
            // Seeking is required because every ReadAt and WriteAt positions the stream before
            // acting.
            if (!underlyingStream.CanSeek)
            {
                throw new ArgumentException(SR.Get(SRID.ILockBytesStreamMustSeek));
            }

            _baseStream = underlyingStream;
        }

        void Native.ILockBytes.ReadAt(
            UInt64 offset,
            [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] Byte[] pv,
            int cb,
            out int pcbRead)
        {
            _baseStream.Seek((long)offset, SeekOrigin.Begin);
            // pcbRead is the count Read returned, which can be less than cb near the end of the
            // stream.
            pcbRead = _baseStream.Read(pv, 0, cb);
        }

        void Native.ILockBytes.WriteAt(
            UInt64 offset,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] Byte[] pv,
            int cb,
            out int pcbWritten)
        {
            _baseStream.Seek((long)offset, SeekOrigin.Begin);
            _baseStream.Write(pv, 0, cb);
            // The full cb is reported because Stream.Write either writes every byte or throws.
            pcbWritten = cb;
        }

        void Native.ILockBytes.Flush()
        {
            _baseStream.Flush();
        }

        void Native.ILockBytes.SetSize(UInt64 cb)
        {
            _baseStream.SetLength((long)cb);
        }

        //  Region locking is not supported on a managed stream
        void Native.ILockBytes.LockRegion(UInt64 libOffset, UInt64 cb, int dwLockType)
        {
            throw new NotSupportedException();
        }

        void Native.ILockBytes.UnlockRegion(UInt64 libOffset, UInt64 cb, int dwLockType)
        {
            throw new NotSupportedException();
        }

        void Native.ILockBytes.Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
        {
            System.Runtime.InteropServices.ComTypes.STATSTG statistics = new System.Runtime.InteropServices.ComTypes.STATSTG();

            // No lock types are reported, which agrees with LockRegion and UnlockRegion throwing.
            statistics.grfLocksSupported = 0;
            statistics.cbSize = _baseStream.Length;
            statistics.type = 3;    //  STGTY_LOCKBYTES

            pstatstg = statistics;
        }

        private Stream _baseStream;
    }
}
