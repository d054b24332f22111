/*
 * Presents a seekable stream of uncompressed bytes that are stored as a series of fixed-size
 * blocks. The blocks come from a BlockManager, which is built here with a zlib transform and owns
 * the underlying stream, the cache and the block table. Read and Write turn the cursor into a
 * block number and an offset inside that block, then copy at most one block's worth of bytes per
 * loop pass through a cache entry. Write appends new blocks when the cursor lies beyond the last
 * one, and after writing the final block it records that block's used size with the manager. Every
 * public member first calls CheckDisposed.
 */
using System;
using System.IO;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Windows;

namespace MS.Internal.CompoundFile
{
    /***************************************************************************\
    *
    *   CompressionStream
    *
    * This stream only works for a parent CompressionStorage. NOTE: this stream must
    * always used a shared CacheManager!
    *
    \**************************************************************************/
    internal class CompressionStream : Stream, IDisposable
    {
        /// <summary>
        /// One-byte scratch buffer shared by ReadByte and WriteByte, created on first use so that
        /// those calls can go through Read and Write.
        /// </summary>
        byte[] _byteBuf;
        BlockManager _blockManager;
        /// <summary>
        /// Cursor in uncompressed bytes, kept here rather than in the block manager; it may sit
        /// past Length, where Read returns 0 and Write pads the gap.
        /// </summary>
        long _position; //current "cursor" position
        bool _disposed;
        /// <summary>
        /// Block, cache and table sizes are only range-checked here and then passed to the block
        /// manager; a table size of zero is accepted, while block and cache sizes must be positive.
        /// </summary>
        internal CompressionStream(
            Stream underlyingStream,
            int blockSize,
            int tableSize,
            int cacheSize,
            bool readOnly
            )
        {
            if (underlyingStream == null)
            {
                throw new ArgumentNullException("underlyingStream");
            }

            if (blockSize <= 0)
            {
                throw new ArgumentException(SR.Get(SRID.BlockSizeLEQZero), "blockSize");
            }

            if (tableSize < 0)
            {
                throw new ArgumentException(SR.Get(SRID.TableSizeNegative), "tableSize");
            }

            if (cacheSize <= 0)
            {
                throw new ArgumentException(SR.Get(SRID.CacheSizeLEQZero), "cacheSize");
            }
            _disposed = false;

            // hard-code the compression transform
            _blockManager =
                new BlockManager(readOnly, underlyingStream, blockSize,
                    tableSize, cacheSize, new ZLibCompressionTransform());
        }

        void CheckDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("CompressionStream");
            }
        }

        //block size reporting accessor
        internal int BlockSize
        {
            get { CheckDisposed(); return _blockManager.BlockSize; }
        }

        //Length of the data in the stream after compression
        public long CompressedDataSize
        {
            get { CheckDisposed(); return _blockManager.XFormedDataSize; }
        }

        //IDispose method, does internal cleanup
        void IDisposable.Dispose()
        {
            // Only the first call disposes the block manager and drops it; later calls do nothing,
            // and every other member throws ObjectDisposedException from then on.
            if (!_disposed)
            {
                _blockManager.Dispose();
                _blockManager = null;

                _disposed = true;
            }
        }

        //-----------------------------------------------------
        //
        //  Stream Property overrides
        //
        //-----------------------------------------------------
        #region Stream Property overrides

        /// <summary>
        /// Return the total length of the uncompressed data in the stream
        /// </summary>
        public override long Length
        {
            get { CheckDisposed(); return _blockManager.RawStreamLength; }
        }

        /// <summary>
        /// Current Position
        /// </summary>
        public override long Position
        {
            get { CheckDisposed(); return _position; }

            // Setting the position does no I/O and accepts values beyond Length; only negative
            // values are rejected.
            set
            {
                CheckDisposed();

                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("Position", SR.Get(SRID.StreamPositionNegative));
                }

                _position = value;
            }
        }
        #endregion Stream Property overrides

        //-----------------------------------------------------
        //
        //  Stream Method overrides
        //
        //------------------------------------------------------

        #region Stream Method overrides
        /// <summary>
        /// Writes data from in-memory objects to appropriate storage
        /// </summary>
        public override void Flush()
        {
            CheckDisposed();

            _blockManager.Flush();
        }

        /// <summary>
        /// Closes the file. Note that this calls the IDispose method for the object.
        /// </summary>
        public override void Close()
        {
            ((IDisposable)this).Dispose();
        }

        /// <summary>
        /// Move the storage cursor to a particular point
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            CheckDisposed();

            if (!CanSeek)
            {
                throw new NotSupportedException(SR.Get(SRID.SeekNotSupported));
            }

            long pos;
            // All origins resolve against the uncompressed data, so End uses the raw stream
            // length: Seek(-10, End) on a 5000-byte stream gives 4990.
            switch (origin)
            {
                case SeekOrigin.Begin:
                    pos = offset;
                    break;
                case SeekOrigin.Current:
                    pos = _position + offset;
                    break;
                case SeekOrigin.End:
                    pos = _blockManager.RawStreamLength + offset;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("origin", SR.Get(SRID.SeekOriginInvalid));
            }

            if (pos < 0)
            {
                throw new ArgumentException(SR.Get(SRID.SeekNegative));
            }

            _position = pos;
            return _position;
        }

        /// <summary>
        /// Read a particular byte from the stream
        /// </summary>
        public override int ReadByte()
        {
            CheckDisposed();

            // Returning -1 here keeps Read from being called at or past the end, where it would
            // return 0 and leave the shared byte unchanged.
            if (_position >= Length)
            {
                return -1;
            }

            if (_byteBuf == null)
            {
                _byteBuf = new byte[1];
            }

            Read(_byteBuf, /*offset*/0, /*count*/1);
            return _byteBuf[0];
        }

        /// <summary>
        /// Reads count bytes from stream, offset from the begining of the buffer
        /// </summary>
        /// <returns>
        /// Returns 0 at the stream's EOF.
        /// </returns>
        public override int Read(byte[] buffer, int offset, int count)
        {
            CheckDisposed();

            if (!CanRead)
            {
                throw new NotSupportedException(SR.Get(SRID.ReadNotSupported));
            }

            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }

            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException("offset", SR.Get(SRID.OffsetNegative));
            }

            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count", SR.Get(SRID.ReadCountNegative));
            }

            if ((offset + count) > buffer.Length)
            {
                throw new ArgumentException(SR.Get(SRID.ReadBufferTooSmall), "buffer");
            }

            // A cursor at or past the end yields 0, the end-of-stream signal, without touching any
            // block.
            if (_position >= _blockManager.RawStreamLength)
            {
                return 0;
            }

            int retval = 0;
            // Clamps the request to the bytes that remain: with Length 10000, Position 9000 and
            // count 4096, it reads 1000.
            count = (int)Math.Min(count, (Length - Position));

            while (retval < count)
            {
                // Example with BlockSize 4096 and position 5000: block 1, starting 904 bytes in.
                int currentBlockNumber = (int)(_position / BlockSize);
                int start = (int)(_position % BlockSize);

                CacheEntry entry = _blockManager.GetBlock(currentBlockNumber);
                // Each pass copies from a single cached block, so the amount is limited both by
                // the bytes still wanted and by the bytes used in that block past start.
                int readSize = Math.Min(count - retval, entry.UsedBytes - start);

                Array.Copy(entry.Buffer, start, buffer, offset, readSize);

                offset += readSize;
                _position += readSize;
                retval += readSize;
            }

            return retval;
        }

        /// <summary>
        /// Writes a particular byte into the stream at the appropriate location
        /// </summary>
        public override void WriteByte(byte b)
        {
            // Reuses the shared one-byte buffer, so the byte goes through the same checks, block
            // appending and size tracking as a normal Write.
            CheckDisposed();

            if (_byteBuf == null)
            {
                _byteBuf = new byte[1];
            }

            _byteBuf[0] = b;
            Write(_byteBuf, /*offset*/0, /*count*/1);
        }

        /// <summary>
        /// Writes a range of bytes into the compression stream, starting at the given offset.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            CheckDisposed();

            if (!CanWrite)
            {
                throw new NotSupportedException(SR.Get(SRID.WriteNotSupported));
            }

            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }

            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException("offset", SR.Get(SRID.OffsetNegative));
            }

            // A zero-length write returns before the count and buffer-size checks and leaves the
            // position unchanged.
            if (count == 0)
            {
                return;
            }

            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count", SR.Get(SRID.WriteCountNegative));
            }

            if ((offset + count) > buffer.Length)
            {
                throw new ArgumentException(SR.Get(SRID.WriteBufferTooSmall), "buffer");
            }

            // Note that, unlike Read(), we don't truncate the write to fit
            // into the existing array.  Part of the reasoning for this is
            // because we may have to append to the Compression Stream - this
            // requires a modification to the underlying structure
            int currentWriteSize = count;
            CacheEntry currentEntry = null;
            // Each pass writes into one block only, because writeSize stops at the block boundary;
            // a 6000-byte write starting at position 1000 with BlockSize 4096 takes 3096 and then
            // 2904 bytes.
            while (currentWriteSize > 0)
            {
                //so what block do we start writing to?
                int currentBlockNumber = (int)(_position / BlockSize);
                int start = (int)(_position % BlockSize);

                //limit the block I/O on blocks to only one block
                int writeSize = Math.Min(currentWriteSize, BlockSize - start);

                // blockDiff counts the blocks needed to reach the target: with 2 existing blocks
                // and the cursor in block 3, it is 3 - 2 + 1 = 2, so blocks 2 and 3 are created.
                int blockDiff = currentBlockNumber - _blockManager.BlockCount + 1;
                currentEntry = null;

                if (blockDiff > 0)  //append a new block
                {
                    // The old last block stops ending the stream, so its unused tail is zeroed and
                    // counted, as every block before the last is read back at its full size.
                    CacheEntry lastEntry = _blockManager.BlockCount > 0 ? _blockManager.GetBlock(_blockManager.BlockCount - 1) : null;
                    if (lastEntry != null && lastEntry.UsedBytes < BlockSize)
                    {
                        Array.Clear(lastEntry.Buffer, lastEntry.UsedBytes, BlockSize - lastEntry.UsedBytes);
                        lastEntry.UsedBytes = BlockSize;
                        lastEntry.Dirty = true;
                    }

                    while (blockDiff-- > 0)
                    {
                        currentEntry = _blockManager.NewBlock();

                        // Every new block except the target is zero-filled, marked dirty and
                        // marked fully used, so a gap left by seeking past the end reads back as
                        // zeros and counts toward the length.
                        if (blockDiff > 0)      //all intermediate entries are padded with 0's
                        {
                            currentEntry.ZeroBuffer();
                            currentEntry.Dirty = true;
                            currentEntry.UsedBytes = BlockSize;
                        }
                    }
                }
                else
                {
                    // The target block already exists, so its cached entry is overwritten in
                    // place.
                    currentEntry = _blockManager.GetBlock(currentBlockNumber);
                }

                // Bytes skipped between the block's used end and the write are zeroed, because a
                // reused cache entry's buffer may still hold another block's data.
                if (start > currentEntry.UsedBytes)
                {
                    Array.Clear(currentEntry.Buffer, currentEntry.UsedBytes, start - currentEntry.UsedBytes);
                }
                Array.Copy(buffer, offset, currentEntry.Buffer, start, writeSize);
                currentEntry.Dirty = true;

                //Update the file size if changed
                int sizeDiff = writeSize + start - currentEntry.UsedBytes;
                // UsedBytes grows only when the write ends past the block's current used size, and
                // overwriting existing data leaves it alone; with start 100, writeSize 50 and
                // UsedBytes 120, the difference is 30 and UsedBytes becomes 150.
                if (sizeDiff > 0)   //meaning we have written beyond the new area
                {
                    currentEntry.UsedBytes = currentEntry.UsedBytes + sizeDiff;
                }

                offset += writeSize;
                _position += writeSize;
                currentWriteSize -= writeSize;
            }

            //if the file has been written to...then assume block has different size
            //from current calculated block size and commit it
            if (currentEntry != null
                && currentEntry.ID == (_blockManager.BlockCount - 1))
            {
                // The manager's last block size is updated only when the last entry touched is the
                // final block; a write that ends in an earlier block leaves it as it was.
                _blockManager.LastBlockSize = currentEntry.UsedBytes;
            }
        }
        #endregion Stream Method overrides

        //-------------------------------------------------------
        //
        //  Stream Implementation Specific methods
        //
        //-------------------------------------------------------
        #region Stream Implementation specific methods

        // Can read from the stream
        public override bool CanRead
        {
            get { CheckDisposed(); return _blockManager.CanRead; }
        }

        // Can seek within the stream
        public override bool CanSeek
        {
            get { CheckDisposed(); return _blockManager.CanSeek; }
        }

        // Can write to the stream
        public override bool CanWrite
        {
            // Writing needs both a block manager that was not opened read-only and one that
            // reports it can write.
            get { CheckDisposed(); return !_blockManager.ReadOnly && _blockManager.CanWrite; }
        }

        // Sets the length of the stream
        // Semantics: If length is set to a new length larger than the current length, space is
        // allocated for the new stream and the unused portion of the stream is padded with 0's.
        // If the stream length is set to a value lower than the current length, the data will
        // be truncated.
        public override void SetLength(long newLength)
        {
            CheckDisposed();

            if (!CanWrite)
            {
                throw new NotSupportedException(SR.Get(SRID.WriteNotSupported));
            }

            // An equal length returns early with no I/O.
            if (newLength == Length)
            {
                return;
            }

            long currentPosition = _position;
            // Growing seeks to the end and appends zero bytes through Write, which creates blocks
            // and updates the last block size; the original position is restored afterwards.
            if (newLength > Length)
            {
                //Push in new block sized memory chunks at a time
                Seek(0, SeekOrigin.End);
                long padding = newLength - Length;
                // Zeros go out in chunks of at most 4096 bytes, so growing by 10000 writes 4096,
                // 4096 and 1808.
                byte[] paddingData = new byte[Math.Min(padding, 4096)];

                while (padding > 0)
                {
                    long size = Math.Min(padding, paddingData.Length);
                    Write(paddingData, 0, (int)size);
                    padding -= size;
                }

                _position = currentPosition;
                return;
            }

            // Negative lengths are checked only on this shrinking path, because any negative value
            // is below the current length and never enters the growth branch.
            if (newLength < 0)
            {
                throw new ArgumentOutOfRangeException("newLength", SR.Get(SRID.CannotMakeStreamLengthNegative));
            }

            // Shrinking is handed to the block manager, and the cursor is restored unchanged even
            // if it now lies past the new end.
            _blockManager.Truncate(newLength);
            _position = currentPosition;
        }
        #endregion Stream Implementation Specific methods
    }
}
