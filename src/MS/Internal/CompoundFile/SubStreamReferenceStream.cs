/*
 * Presents a slice of a stored stream as a read-only, forward-only Stream. The constructor opens
 * the stream named by a reference through the storage root, requires that stream to be seekable,
 * and then calls Reset. For an index reference, Reset walks the entry table with SeekToIndexEntry;
 * for a byte-range reference, it seeks straight to the offset. Either way the stream ends up at
 * the first byte of the slice, and _entryLength holds how many bytes remain, which Read counts
 * down until _exhausted is set. Derived classes use the empty constructor, fill the protected
 * fields themselves, and reuse Read, Close and the rejecting overrides.
 */
using System;
using System.IO;
using System.IO.CompoundFile;
using System.Runtime.Serialization;
using System.Text;
using System.Windows;
using MS.Internal.CompoundFile;



namespace MS.Internal.CompoundFile
{
    /// <summary>
    /// Only reading is supported: Seek, Position, Length, SetLength, Write and Flush all throw
    /// NotSupportedException, and CanSeek and CanWrite report false.
    /// </summary>
    internal class SubStreamReferenceStream : Stream, IDisposable
    {
        #region Private Fields

        private bool _disposed;

        /// <summary>
        /// Set once Read has handed out the last byte of the slice; from then on every Read returns
        /// 0.
        /// </summary>
        protected bool _exhausted;
        /// <summary>
        /// The underlying seekable stream. It is protected so derived constructors can supply one
        /// directly, and it is set to null on dispose.
        /// </summary>
        protected Stream _stream;
        /// <summary>
        /// Bytes of the slice not yet read. Reset loads it and Read subtracts each chunk it copies.
        /// </summary>
        protected long _entryLength = 0;
        private StreamInfo _streamInfo;
        /// <summary>
        /// The reference whose runtime type Reset inspects to choose between index and byte-range
        /// positioning.
        /// </summary>
        private CompoundFileStreamReference _current;

        #endregion Private Fields

        #region Dispose

        void IDisposable.Dispose()
        {
            // Closes the underlying stream on the first call only. Later calls, or an object whose
            // stream was never set, just mark it disposed.
            if (!_disposed && _stream != null)
            {
                _stream.Close();
                _stream = null;
                _streamInfo = null;
            }
            _disposed = true;
        }

        /// <summary>
        /// Guards Read and the Can* properties; the other overrides throw NotSupportedException
        /// whether or not the object is disposed.
        /// </summary>
        private void CheckDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("SubStreamReferenceStream");
            }
        }
        #endregion Dispose

        #region Constructors

        internal SubStreamReferenceStream(StorageRoot stgRoot, CompoundFileStreamReference reference)
        {
            ContainerUtilities.CheckAgainstNull(stgRoot, "stgRoot");
            ContainerUtilities.CheckAgainstNull(reference, "reference");

            _current = reference;
            // The StreamInfo is built from the reference's full name inside stgRoot and opened
            // with the access mode that StreamInfo itself reports.
            _streamInfo = new StreamInfo(stgRoot, reference.FullName);

            // Open the stream
            _stream = _streamInfo.Open(FileMode.Open, _streamInfo.OpenAccess);

            // Reset needs Seek both for the index walk and for the byte-range offset, so a
            // non-seekable stream is rejected before Reset runs; either failure closes the stream.
            try
            {
                if (!_stream.CanSeek)
                    throw new InvalidOperationException(SR.Get(SRID.SubStreamMustSeek));

                Reset();
            }
            catch
            {
                _stream.Close();
                throw;
            }
        }

        // Empty constructor used by derived classes.
        internal SubStreamReferenceStream()
        {
        }

        #endregion Constructors

        /// <summary>
        /// Any reference that is neither an index reference nor a byte-range reference throws
        /// SerializationException.
        /// </summary>
        private void Reset()
        {
            _exhausted = false;
            CompoundFileIndexReference indexReference = _current as CompoundFileIndexReference;
            if (indexReference != null)
            {
                _entryLength = SeekToIndexEntry(indexReference.Index);
                return;
            }

            CompoundFileByteRangeReference byteRangeReference = _current as CompoundFileByteRangeReference;
            if (byteRangeReference != null)
            {
                _stream.Seek(byteRangeReference.Offset, SeekOrigin.Begin);
                _entryLength = byteRangeReference.Length;
                return;
            }
            throw new SerializationException(SR.Get(SRID.UnknownSubComponentRangeType));
        }
        /// <summary>
        /// Expects the stream to start with an Int32 that must equal 8, then an Int32 entry count,
        /// then the entries. Each entry is headed by an Int32 giving its size in bytes, counting
        /// that field itself, which is why each skip subtracts Int32Size from the size just read.
        /// </summary>
        private long SeekToIndexEntry(int i)
        {
            if (i < 0)
                throw new ArgumentException(SR.Get(SRID.SeekNegative));

            _stream.Seek(0, SeekOrigin.Begin);
            BinaryReader br = new BinaryReader(_stream, System.Text.Encoding.Unicode);

            // The next int record is the number of IndexEntries in this stream
            int recordCount = br.ReadInt32();

            // Any first value other than 8 throws SerializationException before the count is read.
            if (recordCount != 8)
                throw new SerializationException(SR.Get(SRID.IndexEntryProtocol));

            int count = br.ReadInt32();
            // The index must be below the stored entry count: a count of 3 accepts indexes 0 to 2,
            // and an index equal to the count throws ArgumentOutOfRangeException.
            if (count <= i)
            {
                throw new ArgumentOutOfRangeException("i", SR.Get(SRID.SeekBeyond));
            }
            // Each pass reads one entry's size field and skips the rest of that entry, so after i
            // passes the stream sits on the leading Int32 of entry i.
            while (i > 0)
            {
                // next int32 is the size of the corresponding CompoundFileReference
                long referenceSizeInByte = br.ReadInt32();

                // Seek to next reference
                _stream.Seek(referenceSizeInByte - ContainerUtilities.Int32Size, SeekOrigin.Current);
                i--;
            }

            // The length of the actual resource stream
            long length = br.ReadInt32();

            // Seek to the offset
            // The - will get modded out, but is needed to get the integer to be unsigned, we aren't counting
            // the offset as part of the entry
            _stream.Seek(-ContainerUtilities.Int32Size, SeekOrigin.Current);

            // The stream is left at the start of the entry's leading Int32, so the bytes Read
            // returns begin with that length field itself.
            return length;
        }

        #region Stream Overrides

        /// <summary>
        /// Keeps reading until count bytes are copied or the slice runs out, so a call returns less
        /// than count only at the end of the slice. For example, with 10 bytes left, Read(buf, 0,
        /// 4) returns 4 and leaves 6. The next Read(buf, 0, 8) asks for 6, sets _exhausted and
        /// returns 6, and every later call returns 0.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            CheckDisposed();

            if (buffer == null)
                throw new ArgumentNullException("buffer");

            if (offset < 0)
                throw new ArgumentOutOfRangeException("offset", SR.Get(SRID.OffsetNegative));

            if (count < 0)
                throw new ArgumentOutOfRangeException("count", SR.Get(SRID.ReadCountNegative));

            if (offset + count > buffer.Length)
                throw new ArgumentException(SR.Get(SRID.ReadBufferTooSmall));

            int totalRead = 0;
            while (!_exhausted && totalRead < count)
            {
                // The chunk never runs past the slice. The cast cannot lose data because the
                // minimum is at most count - totalRead, which is an int.
                int actualToRead = (int)Math.Min(_entryLength, (count - totalRead));
                int actuallyRead = _stream.Read(buffer, offset + totalRead, actualToRead);

                // A short read from the underlying stream throws SerializationException instead of
                // returning a partial chunk.
                if (actuallyRead < actualToRead)
                    throw new SerializationException();

                // If we expected more then we got, then we better be exhausted
                if (actualToRead == _entryLength)
                    _exhausted = true;

                totalRead += actuallyRead;
                _entryLength -= actuallyRead;
            }
            return totalRead;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException(SR.Get(SRID.SeekNotSupported));
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException(SR.Get(SRID.PositionNotSupported));
            }
            set
            {
                throw new NotSupportedException(SR.Get(SRID.PositionNotSupported));
            }
        }

        /// <summary>
        /// Close routes to the explicit Dispose, which closes the underlying stream once; repeated
        /// calls do nothing more.
        /// </summary>
        public override void Close()
        {
            ((IDisposable)this).Dispose();
        }

        public override bool CanRead
        {
            get
            {
                CheckDisposed();
                return true;
            }
        }
        public override bool CanSeek
        {
            get
            {
                CheckDisposed();
                return false;
            }
        }
        public override bool CanWrite
        {
            get
            {
                CheckDisposed();
                return false;
            }
        }

        public override void SetLength(long newLength)
        {
            throw new NotSupportedException(SR.Get(SRID.SetLengthNotSupported));
        }
        public override void Write(byte[] buf, int offset, int count)
        {
            throw new NotSupportedException(SR.Get(SRID.WriteNotSupported));
        }
        public override long Length
        {
            get
            {
                throw new NotSupportedException(SR.Get(SRID.LengthNotSupported));
            }
        }
        public override void Flush()
        {
            throw new NotSupportedException(SR.Get(SRID.FlushNotSupported));
        }

        #endregion Stream Overrides
    }
}
