/*
 * Presents a container stream as numbered logical blocks of a fixed size, each stored either as-is
 * or encoded by the ITransformProcessor. A BlockTable records every block's stored size, and an
 * MruList holds decoded copies. GetBlock serves a block from the cache or reads it, decoding
 * through the shared _temp entry. Evicting a dirty entry, Flush or Dispose encodes it into _temp
 * and writes it at a position derived from the sizes of earlier blocks. When an encoded block's
 * stored size changes, all later stored bytes move by the difference before the write, and the
 * table is updated after it. Flush writes dirty blocks first and the block table last, because the
 * table's trailing segment is placed after the end of the data.
 */
using System;
using System.Windows;
using System.IO;

namespace MS.Internal.CompoundFile
{
    internal class BlockManager {
        private Stream          _baseStream;
        /// <summary>
        /// Scratch entry shared by GetBlock, which holds raw encoded bytes in it before decoding,
        /// and FlushDirtyBlock, which holds encoded output in it before writing; its contents are
        /// meaningful only within one such call.
        /// </summary>
        private CacheEntry      _temp;
        private MruList         _queue;
        private BlockTable      _blockTable;
        private ITransformProcessor _processor;
        private bool            _readOnly;
    
        internal BlockManager( bool readOnly, Stream s, int blockSize, int tableSize, int cacheSize, ITransformProcessor processor)
        {
            _processor = processor;
            _baseStream = s;
            _readOnly = readOnly;

            // An empty stream gets a fresh table built from blockSize and tableSize; otherwise the
            // stored table is read from offset 0 and its own block size is used, and blockSize
            // then only sizes the cache and scratch buffers.
            if( s.Length == 0 ) {
                //
                // new container.  Create a new block table.
                _blockTable = new BlockTable( blockSize, tableSize );
            } else {
                //
                // existing container.  Load the block table from the stream.
                s.Seek( 0, System.IO.SeekOrigin.Begin );
                _blockTable = BlockTable.LoadFromStream( s, _readOnly, tableSize );
            }
        
            _queue = new MruList( cacheSize, blockSize );
            _temp = new CacheEntry( blockSize );
        }

        //
        // Properties
        //
        internal bool ReadOnly
        {
            get {return _readOnly;}
        }
        internal bool CanRead
        {
            get {return _baseStream.CanRead;}
        }
        internal bool CanSeek
        {
            get {return _baseStream.CanSeek;}
        }
        internal bool CanWrite
        {
            get {return _baseStream.CanWrite;}
        }
        internal int BlockSize
        {
            get {return _blockTable.BlockSize;}
        }
        internal int BlockCount
        {
            get {return _blockTable.BlockCount;}
        }
        internal long XFormedDataSize
        {
            get {return _blockTable.XFormedDataSize;}
        }
        internal long RawStreamLength
        {
            get {return _blockTable.RawStreamLength;}
        }
        internal int LastBlockSize
        {
            set {_blockTable.LastBlockSize = value;}
        }

        //
        // Modifying the size of the container
        //

        /// <summary>
        /// Change the logical length of the container.
        /// </summary>
        /// <param name="newLength">The new length in bytes </param>
        ///<ExternalAPI/> 
        internal void Truncate( long newLength)
        {
            // Delete blocks from the cache that are beyond the new end of stream
            TruncateCache( newLength );
            
            //
            // Adjust the size of the last block, if required
            int remainderBytes = (int)(newLength % _blockTable.BlockSize);
            // Example: with 1024-byte blocks and newLength 2500, the remainder is 452, so block 2
            // is loaded and marked dirty with 452 used bytes; an exact multiple such as 2048
            // leaves the last kept block full and needs no change.
            if( remainderBytes != 0 ) {
                int id = (int)(newLength / _blockTable.BlockSize);
                CacheEntry lastBlock = GetBlock( id );
                lastBlock.UsedBytes = remainderBytes;
                lastBlock.Dirty = true;
            }
            // The table is cut after the cache is adjusted; the shortened block reaches the stream
            // only on a later flush.
            _blockTable.Truncate( newLength );
        }


        /// <summary>
        /// Delete entries in the cache beyond the new end of stream
        /// </summary>
        /// <param name="newLength">The new length </param>
        private void TruncateCache( long newLength)
        {
            // Index of the block holding the last byte: 1 for newLength 2048 with 1024-byte blocks
            // and 2 for 2500; newLength 0 gives -1, so every entry holding a block is cleared.
            int lastBlock = (int)(newLength / _blockTable.BlockSize);
            
            if( newLength % _blockTable.BlockSize == 0) {
                lastBlock--;
            } 
            for( int i = 0; i < _queue.Count; i++) {
                CacheEntry entry = _queue[i];
                if( entry.ID > lastBlock ) {
                    // Clearing drops the entry's data and dirty flag without writing it, so
                    // truncated blocks are not flushed back.
                    entry.Clear();
                }
            }
        }

        //
        // Cache operations
        //

        /// <summary>
        /// Add a new block to the container and return it.
        /// </summary>
        /// <ExternalAPI/> 
        internal CacheEntry NewBlock()
        {
            // The table gets a zero-size entry; the returned cache entry is empty (UsedBytes 0)
            // and flagged new, and it occupies no stored space until flushed.
            int id = _blockTable.AddBlock();
            CacheEntry entry = _Cycle();
            entry.ID = id;
            entry.NewBlock = true;
            return entry;
        }
        
        /// <summary>
        /// Cycle the LRU element, flush it if it's dirty
        /// </summary>
        private CacheEntry _Cycle()
        {
            // Promoting the last position moves the least recently used entry to the front; its
            // dirty data is written out before the entry is cleared for reuse.
            CacheEntry entry = _queue.Promote( _queue.Count - 1 );
            if( entry.Dirty ) {
                FlushDirtyBlock( entry );
            }
            entry.Clear();
            return entry;
        }
        

        /// <summary>
        /// Gets the specified block from the cache, bringing it in from the stream
        /// if necessary.
        /// </summary>
        /// <ExternalAPI/> 
        internal CacheEntry GetBlock( int id )
        {
            // Ids at or past the table's count return null rather than throwing.
            if( id >= _blockTable.BlockCount ) {
                return null;
            }
            CacheEntry entryToReplace = null;
            int index = -1;
            
            for( int i = 0; i < _queue.Count; i++)
            {
                CacheEntry entry = _queue[i];

                // Remembers the last empty entry seen, so it can be reused without evicting
                // anything; a matching entry found later takes precedence.
                if( entry.UsedBytes == 0 ) {
                    entryToReplace = entry;
                    index = i;
                }
                
                if( entry.ID == id ) {
                    _queue.Promote( i );

                        // A hit that holds data is returned as is; a hit that is empty is refilled
                        // from the stream below.
                        if( entry.UsedBytes > 0 ) {
                            return entry;
                        }

                    //
                    // Cache for this entry is empty.  
                    // Cycle the LRU cache entry;  else we'll run off the end when
                    // we pre-read
                    entryToReplace = entry;
                    // Setting index to -1 skips the second promote, since the matching entry is
                    // already at the front.
                    index = -1;
                    break;
                }
            }
            // With no match and no empty entry, the least recently used entry is evicted, flushing
            // it first if dirty.
            if( entryToReplace == null ) {
                entryToReplace = _Cycle();
            } else if( index > -1 ) {
                _queue.Promote( index );
            }

            // Encoded blocks are read raw into _temp and decoded into the chosen entry; blocks
            // stored as-is (table value -1) are read straight into it. A fresh zero-size block
            // takes the first path and reads nothing.
            if( _blockTable.Transformed(id) ) {
                //
                // The block is transformed in the stream.
                // read the block and de-transform it.
                _temp.ID = id;
                ReadFromStream( _temp );
                _processor.Decode( _temp, entryToReplace );   
            } else {
                //
                // Just bring the block in as normal
                entryToReplace.ID = id;
                ReadFromStream(entryToReplace);
            }

            return entryToReplace;
        }

        /// <summary>
        /// Close the container and close its stream.
        /// </summary>
        /// <ExternalAPI/> 
        internal void Dispose()
        {
            // A second Dispose returns here, because the stream reference is cleared after
            // closing.
            if( _baseStream == null ) {
                return;
            }

            Flush();

            _baseStream.Close();
            _baseStream = null;
        }

        /// <summary>
        /// Flush any dirty blocks to the container
        /// </summary>
        /// <ExternalAPI/> 
        internal void Flush()
        {   
            // Blocks go first because their writes can shift data and change the total stored
            // size, which decides where the table's trailing segment lands.
            FlushDirtyBlocks();
            //
            // Write the block table
            _blockTable.PersistToStream( _baseStream );           
            _baseStream.Flush();
        }             

        //
        // helper funcs
        //

        /// <summary>
        /// Flush the given block to the underlying stream.
        /// </summary>
        private void FlushDirtyBlock( CacheEntry entry )
        {
            //
            // Encode the data and make a bigger chunk
            _processor.Encode( entry, _temp );
            // The entry's UsedBytes is its plain length, passed on so the last block's logical
            // size can be recorded; _temp, filled by Encode, is what gets written.
            FlushToStream( entry.UsedBytes, _temp );
            entry.Dirty         = false;
            entry.NewBlock = false;
        }

        /// <summary>
        /// Flush all dirty blocks to the stream so that they are no longer held in the cache.
        /// </summary>
        private void FlushDirtyBlocks()
        {
            //
            // Be sequential, as much as we can!
            _queue.Sort();
            // After the sort, entries run in ascending ID order, so writes move forward through
            // the stream. The sort also replaces the recency order, leaving the highest ID at the
            // eviction end.
            for( int i = 0; i < _queue.Count; i++) {
                CacheEntry entry = _queue[i];
                if( entry.Dirty ) {
                    FlushDirtyBlock( entry );
                }
            }
        }
        
        /// <summary>
        /// Write the block specified in entry to the underlying block.  Ensure that the blocktable
        /// is kept up to date.
        /// </summary>
        /// <param name="originalSize">The logical size of the stream (prior to the block being transformed.</param>      
        private void FlushToStream( int originalSize,  CacheEntry entry)
        {
            //
            // Each block added means that what had been contiguous data blocks
            // are no longer..
            // The remaining count =:-)
            int remainingNonCopyPreserved = _blockTable.BlockCount - entry.ID - 1;
            
            //
            // We can't flush the blocks after this one......
            // The cache is sorted so we're safe to in the queue's contents....
            if( remainingNonCopyPreserved > 0
                && remainingNonCopyPreserved-_queue.NewBlocks>0 ){
            
                // if the size has changed...
                int bytesExpanded = entry.UsedBytes - _blockTable[entry.ID];
                // The shift is the new stored size minus the table's current one, where an
                // untransformed block counts at its full logical size: a block recorded as 500
                // bytes that now encodes to 700 moves all later data 200 bytes forward. The table
                // still holds the old sizes here, so the next block's start and the end of data
                // describe the bytes being moved. No shift happens for the last block, or when the
                // later blocks number no more than the cache entries flagged new.
                if( bytesExpanded != 0 ) {
                    ShiftStream( _blockTable.NativeBlockPos(entry.ID+1) , bytesExpanded );
                }        
            }

            //
            // Seek to the start of this block, replace it's data:-)
            _baseStream.Seek( _blockTable.NativeBlockPos(entry.ID), System.IO.SeekOrigin.Begin );
            
            // The write position comes from summing the stored sizes of all earlier blocks.
            _baseStream.Write( entry.Buffer, 0, entry.UsedBytes );
            // Encoded blocks record their stored length. Plain blocks record -1, which the table
            // reads back as the full block size or, for the last block, the last-block size. The
            // table setter throws if the length exceeds the block size.
            if( entry.Transformed ) {
                _blockTable[entry.ID] = entry.UsedBytes;
            } else {
                _blockTable[entry.ID] = -1;
            }
            
            //
            // This was the last block in the logical stream....
            // update the container accordingly
            if( entry.ID == (_blockTable.BlockCount - 1) ) {
                // For the last block, its logical length is recorded, not its stored one, so
                // RawStreamLength reflects the plain data.
                _blockTable.LastBlockSize = originalSize;
            }
        }
                        
        /// <summary>  
        /// Fill the given entry with data from the stream, mark the entry clean.
        /// </summary>
        private void ReadFromStream( CacheEntry entry)
        {
            //
            // Read in the physical block or pad it with zeroes
            if( (_blockTable[entry.ID] > 0 )  ) {
                // A stored size larger than the buffer, or no buffer at all, means the table does
                // not fit the cache's block size, and the stream is treated as corrupt.
                if( entry.Buffer == null || _blockTable[entry.ID] > entry.Buffer.Length ) {
                    throw new System.IO.IOException(SR.Get(SRID.CorruptStream));
                }
                _baseStream.Seek( _blockTable.NativeBlockPos( entry.ID ), System.IO.SeekOrigin.Begin );
                if( _baseStream.Read( entry.Buffer, 0, _blockTable[entry.ID]) != _blockTable[entry.ID] ) {
                    throw new System.IO.IOException(SR.Get(SRID.CorruptStream));
                }
            }

            // UsedBytes takes the table's converted size: zero for a never-written block, which
            // leaves the entry empty and reusable by GetBlock.
            entry.UsedBytes = _blockTable[entry.ID];
            entry.Transformed = _blockTable.Transformed( entry.ID );
            entry.Dirty = false;
        }

        /// <summary>
        /// Shift all the data from the given position by the given number of bytes.
        /// </summary>
        private void  ShiftStream( long position, int shift ) {
            // Everything from position to the end of stored data moves, in chunks of at most 4096
            // bytes.
            long bytesLeft = _blockTable.NativeEndOfDataPos - position;
                        
            byte[] temp = new byte[System.Math.Min(bytesLeft, 4096)];

            int amountToCopy  = (int)System.Math.Min(temp.Length, bytesLeft );

            // Moving toward the start copies front to back, so each chunk's destination lies
            // behind bytes not yet read.
            if( shift < 0 ) {
                // shift less....

                long back = position;
                int actual;
                while( bytesLeft > 0 ) {
                    _baseStream.Seek( back, System.IO.SeekOrigin.Begin );
                    actual = _baseStream.Read( temp, 0, amountToCopy );
                    if (actual != amountToCopy) {
                            // Reading block was insufficient. Invalid Compound File format.
                            throw new System.IO.IOException(SR.Get(SRID.CorruptStream));
                    }
                    _baseStream.Seek( back+shift, System.IO.SeekOrigin.Begin );
                    _baseStream.Write( temp, 0, actual );
                    bytesLeft -= actual;
                    amountToCopy = (int)System.Math.Min(temp.Length, bytesLeft );
                    back += actual;
                }
                
            } else {
                // shift more....
                int forward;
                // Moving toward the end copies back to front, so no chunk overwrites data still to
                // be read. Example: 10000 bytes move as chunks starting at end-4096 and end-8192,
                // and finally as a 1808-byte chunk at position.
                long startPos = _blockTable.NativeEndOfDataPos - amountToCopy;
                while( bytesLeft > 0 ) {
                    _baseStream.Seek( startPos, System.IO.SeekOrigin.Begin );
                    forward  = _baseStream.Read( temp, 0, amountToCopy );
                    if (forward != amountToCopy) {
                            // Reading block was insufficient. Invalid Compound File format.
                            throw new System.IO.IOException(SR.Get(SRID.CorruptStream));
                    }

                    _baseStream.Seek( startPos + shift, System.IO.SeekOrigin.Begin );
                    _baseStream.Write( temp, 0, forward );
                    bytesLeft -= forward;
                    amountToCopy = (int)System.Math.Min(temp.Length, bytesLeft );
                    startPos -= amountToCopy;
                }
            }
        }
    }
}  
