/*
 * Reads a byte range straight from a seekable stream the caller already holds, with no storage
 * root or reference involved. The constructor checks the range against the stream's current length
 * and stores the stream in the base class's protected field. Reset then seeks to the offset, and
 * the inherited Read returns at most length bytes.
 */
using System;
using System.IO;
using System.IO.CompoundFile;
using System.Windows;
using MS.Internal.CompoundFile;

namespace MS.Internal.CompoundFile
{
    internal sealed class SubStreamByteRangeReferenceStream : SubStreamReferenceStream
    {
        #region Private Fields

        private long _offset;
        private long _length;

        #endregion Private Fields

        internal SubStreamByteRangeReferenceStream(Stream inStream, long offset, long length)
        {
            if (inStream == null)
                throw new ArgumentNullException("inStream");
            if (!inStream.CanSeek)
                throw new InvalidOperationException(SR.Get(SRID.SubStreamMustSeek));
            if (offset < 0 || offset > inStream.Length)
                throw new ArgumentOutOfRangeException("offset");
            // A zero length is accepted here, unlike in CompoundFileByteRangeReference. The first
            // Read then marks the stream exhausted and returns 0.
            if (length < 0 || (offset+length) > inStream.Length)
                throw new ArgumentOutOfRangeException("length");

            _stream = inStream;
            _offset = offset;
            _length = length;

            Reset();
        }

        private void Reset()
        {
            _exhausted = false;
            _stream.Seek(_offset, SeekOrigin.Begin);
            _entryLength = _length;
        }
    }
}
