/*
 * Keeps, for each logical block, the number of bytes stored for it in the container, and reads and
 * writes that table with a 32-byte header at offset 0. A stored size of -1 means the block is kept
 * untransformed at its full logical length; 0 up to the block size is an encoded length. Block
 * data starts after the header and a prefix segment region reserved for tableSize entries. Entries
 * beyond that go into a postfix segment written after the data, and each segment ends with the
 * offset of the next one or -1. Block positions come from summing earlier sizes, so any size
 * change moves every later block.
 */
using System;
using System.Collections;
using System.Runtime.Serialization;
using System.IO;
using System.Windows;

namespace MS.Internal.CompoundFile
{
    /// <summary>
    /// The block table provides a persistent look up from logical block to it's size;
    /// </summary>    
    internal class BlockTable {
        int                 _blockSize;         // size of each data block
        int                 _lastBlockSize;     // Updated last block
        int                 _prefixTableEntries;// Entries in the prefix table
        ArrayList           _blocks;            // the mapping Block ID -> transformed byte count
        bool                _dirty;             // flags whether the block table needs to be persisted
        int                 _prefixTableBytes = 0;
        
        /// <summary>
        /// A closed container can not exist, create it with knowing the block size ahead of time
        /// </summary>
        private BlockTable(){}

        /// <summary>
        /// Build a new (empty) block table.
        /// </summary>
        /// <ExternalAPI/> 
        internal BlockTable( int blockSize, int tableSize )
        {
            _blockSize = blockSize;
            _lastBlockSize = 0;
            _prefixTableEntries = tableSize;

            _dirty = true;

            _blocks = new ArrayList( Math.Max(_defaultBlockCount, tableSize));
            CalculatePrefixTableBytes();
        }

        internal bool UsingPrefixTable
        {
            get
            {
                // A tableSize of 0 disables the prefix segment, so every entry goes to the postfix
                // segment.
                return (_prefixTableEntries>0);
            }            
        }

        internal bool UsingPostfixTable
        {
            get
            {
                // True when there are more blocks than prefix slots.
                return (_blocks.Count-_prefixTableEntries > 0);
            }            
        }

        private void CalculatePrefixTableBytes()
        {
            // Two counts, one slot per prefix entry and the next-segment offset: 16 entries take
            // 4*18+8 = 80 bytes. The full size is reserved however many entries are used, so the
            // start of the data stays fixed; with 0 entries, 16 bytes are still reserved.
            _prefixTableBytes = sizeof(Int32)*(2+_prefixTableEntries) +sizeof(Int64);                        
        }

        //
        // Properties
        //
        internal int BlockSize
        {
            get {return _blockSize;}
        }

        internal int LastBlockSize
        {
            set {_lastBlockSize = value;}
        }

        /// <summary>
        /// Total number of blocks in my table.
        /// </summary>
        internal int BlockCount
        {
            get {return _blocks.Count;}
        }

        /// <summary>
        /// Size of the data stream taking into account logical block sizes and number of blocks.
        /// </summary>
        internal long RawStreamLength
        {
            get {
                if( _blocks.Count > 0 ) {
                    // Example: three blocks of 1024 with a last block of 452 give 2*1024+452 =
                    // 2500.
                    return ( (long)(_blocks.Count -1) * _blockSize +  _lastBlockSize );
                }
                return 0;
            }
        }

        /// <summary>
        /// Position in the stream of the data blocks
        /// </summary>
        private long  DataOffset
        {
            // The 32-byte header plus the reserved prefix region.
            get {return _headerLength+_prefixTableBytes;}
        }

        /// <summary>
        /// Return the logical size of the block.
        /// </summary>
        /// <param name="blockNumber">The block to return the size of</param>
        /// <param name="val">The size to convert</param>
        internal int  ConvertedBlockSize( int blockNumber, int val )
        { 
            if( val == -1 ) {
                // not transformed
                return (blockNumber == _blocks.Count - 1 ) ? _lastBlockSize :_blockSize;
            } else {
                return val;
            }
        }
        

        internal long XFormedDataSize
        {
            get {
                long sum = 0;

                for( int i = 0; i< _blocks.Count; i++) {
                    // Untransformed blocks count at their logical length, so the sum is the byte
                    // span occupied by block data.
                    sum += ConvertedBlockSize( i, (int) _blocks[i] );
                }

                return sum;
            }
        }
        /// <summary>
        /// Access the block size
        /// </summary>
        internal int this [int i]
        { 
            get {return ConvertedBlockSize( i, (int)_blocks[i] );}
            set {
                // Accepts -1 or a length up to the block size; any change marks the table for
                // persisting.
                if( value > _blockSize) {
                    throw new System.ApplicationException(SR.Get(SRID.BlockSizeTooLarge));
                } else if( value < -1) {
                    throw new System.ApplicationException(SR.Get(SRID.InvalidBlockSize));
                }
                _blocks[i] = value;
                _dirty = true;
            }
        }  

        /// <summary>
        /// is the block transformed
        /// </summary>
        internal bool Transformed( int i )
        {            
            // A new block's 0 counts as transformed, so GetBlock sends it through the decoder.
            return ( (int)_blocks[i] > -1);
        }

        /// <summary>
        /// Logical end of the raw stream data regions
        /// </summary>
        internal long NativeEndOfDataPos
        {
            // ShiftStream moves data up to this point, and the postfix segment is written here.
            get { return DataOffset + XFormedDataSize;}
        }


        //
        // General operations
        //

        /// <summary>
        /// Add a new block to the table.  Return the id of the new block.
        /// </summary>
        /// <returns>ID of the new block</returns>
        internal int AddBlock()
        {
            int id = _blocks.Count;
            
            // Limitation of the implementation is 2 billion blocks -8-(
            if( _blocks.Count >= int.MaxValue) {
                throw new System.OverflowException(SR.Get(SRID.TooManyCompressedBlocks));
            }
           
            // New blocks start with zero stored bytes, so they take no space until written.
            _blocks.Add(0); 
            _dirty = true;
            return id;
        }

        /// <summary>
        /// Truncate the container at the specified location.
        /// </summary>
        internal void Truncate( long newLength )
        {

            int lastBlock = (int)(newLength / _blockSize);
            
            // If the end of the stream is evenly divisible by the blocksize
            // then the block actually starts on that blocksize boundary, eg, the
            // stream is 2 blocks of 1024k to make 2048 then the actual last block
            // is #1 (0 based).
            if( newLength % _blockSize == 0 ) {
                lastBlock--;
            }
            // resize the list for where the end of the stream actually is
            if (lastBlock < _blocks.Count - 1) {
                // Blocks past the new last one are dropped, and spare capacity is reset to ten
                // beyond the count.
                _blocks.RemoveRange( lastBlock+1, _blocks.Count - lastBlock - 1 );
                _blocks.Capacity = _defaultBlockCount + _blocks.Count;
            }
            
            // Example: 2500 with 1024-byte blocks gives 452; 2048 gives 0, raised to 1024 because
            // the last block is full; 0 stays 0 with no blocks left.
            _lastBlockSize = (int) (newLength  % _blockSize);
            // reset when it's some exact multiple of blocksize
            if (_lastBlockSize == 0 && newLength > 0) {
                _lastBlockSize = _blockSize;
            }

            _dirty = true;
        }
        
        
        /// <summary>
        /// Position in the stream of the given block.
        /// </summary>
        /// <returns>the position in the stream at the beginning of the given block</returns>
        internal long NativeBlockPos( int blockNumber)
        {
            long pos = 0;
            // The cost grows with the block number. Example: sizes 500 and -1 (1024-byte blocks,
            // not last) put block 2 at DataOffset+1524.
            for( int i = blockNumber-1; i >= 0; i--) {
                pos += ConvertedBlockSize( i, (int)_blocks[i]);
            }
            return DataOffset + pos;
        }
        //
        // IPersistable
        //
        /// <summary>
        /// Initialize the blocktable after it has been loded from the given stream.
        /// </summary>        
        internal static BlockTable LoadFromStream( Stream s, bool readOnly, int blockTableSize )
        {
            BlockTable me = new BlockTable();

            // Replaced by the stored entry count when a prefix segment is read.
            me._prefixTableEntries = blockTableSize;
                
            BinaryReader reader = new BinaryReader( s );

            // Header layout: header length, block size, block count, last block size, prefix table
            // start, then data offset.
            int cb = reader.ReadInt32();

            if( cb != _headerLength )
                throw new SerializationException(SR.Get(SRID.CannotDeserializeCompressedStream));
            
            me._blockSize = reader.ReadInt32();
            int blockCount = reader.ReadInt32();
            me._lastBlockSize = reader.ReadInt32();
            long startPrefixTable = reader.ReadInt64();

            // Rejects header values that cannot fit the stream, such as more blocks than the
            // stream has 4-byte words.
            if( me._blockSize <= 0
                || blockCount < 0
                || blockCount > s.Length / sizeof(Int32)
                || me._lastBlockSize < 0
                || me._lastBlockSize > me._blockSize
                || startPrefixTable < 0
                || startPrefixTable > s.Length )
                throw new SerializationException(SR.Get(SRID.CannotDeserializeCompressedStream));

            // The stored data offset is skipped; DataOffset is recomputed from the prefix size.
            reader.ReadInt64();

            long postTableOffset = 0;

            // Writable tables get ten extra slots of capacity for blocks to be added.
            me._blocks = new ArrayList( blockCount + (readOnly ? 0 : _defaultBlockCount) );

            // The prefix segment is read only when a prefix size was passed in; its stored entry
            // count then replaces that size.
            if( blockCount > 0 && me.UsingPrefixTable ) {
                s.Seek( startPrefixTable, System.IO.SeekOrigin.Begin);

                me.ReadBlockTableSegment( reader, out me._prefixTableEntries, out _, out postTableOffset );
            }

            // Recomputed with the loaded entry count, so DataOffset matches the layout in the
            // stream.
            me.CalculatePrefixTableBytes();

            // The remaining entries sit in the postfix segment; without a prefix segment, the
            // header's prefix start points straight at it, as PersistToStream writes it.
            if( blockCount > me._prefixTableEntries) {
                if( !me.UsingPrefixTable ) {
                    postTableOffset = startPrefixTable;
                }
                if( postTableOffset < 0 || postTableOffset > s.Length )
                    throw new SerializationException(SR.Get(SRID.CannotDeserializeCompressedStream));
                s.Seek( postTableOffset, System.IO.SeekOrigin.Begin);

                // The postfix segment's next-offset is read but not followed.
                me.ReadBlockTableSegment( reader, out _, out _, out _ );
            }

            return me;
        }

        /// <summary>
        /// Segment layout: entry count, used count, that many 4-byte sizes, then the next segment's
        /// offset.
        /// </summary>
        private void ReadBlockTableSegment( BinaryReader reader, out int entryCount, out int usedEntries, out long offsetToNextSegment ) {
            entryCount = reader.ReadInt32();
            usedEntries = reader.ReadInt32();

            Stream s = reader.BaseStream;
            // Used entries are capped by the bytes left in the stream, and each size must lie
            // between -1 and the block size.
            if( entryCount < 0
                || usedEntries < 0
                || usedEntries > (s.Length - s.Position) / sizeof(Int32) )
                throw new SerializationException(SR.Get(SRID.CannotDeserializeCompressedStream));
            
            for( int j = 0; j< usedEntries ; j++) {
                int size = reader.ReadInt32();
                if( size < -1 || size > _blockSize )
                    throw new SerializationException(SR.Get(SRID.CannotDeserializeCompressedStream));
                _blocks.Add( size );
            }
            offsetToNextSegment = reader.ReadInt64();            
        }

        private void PersistBlockTableSegment( BinaryWriter writer, int firstEntry, int entryCount, int usedEntries, long offsetToNextSegment ) {
            int j = firstEntry;
            writer.Write( entryCount );
            writer.Write( usedEntries );
            // Only used entries are written, followed directly by the offset; reserved slots past
            // them are left untouched.
            for(; usedEntries > 0; usedEntries--) {
                writer.Write( (int)_blocks[j] );
                j++;
            }
            writer.Write( offsetToNextSegment );
        }

        /// <summary>
        /// Write the block table to the given stream.
        /// </summary>
        /// <ExternalAPI/> 
        internal void PersistToStream(  Stream s  )
        {
            // Nothing is written unless the table changed since it was loaded or last persisted; a
            // newly built table starts dirty.
            if( !_dirty  ) {
                return;
            }
            
            s.Seek( 0, System.IO.SeekOrigin.Begin );
                    
            BinaryWriter wtr = new BinaryWriter( s );

            long startPrefixTable, startPostfixTable;
            
            // The postfix segment directly follows the data; without a prefix segment, both header
            // offsets point there.
            if( UsingPrefixTable ) {
                startPrefixTable = _headerLength;
                startPostfixTable = _headerLength+_prefixTableBytes+XFormedDataSize;
            } else {
                // Has PostfixTable then
                startPostfixTable = startPrefixTable = _headerLength+_prefixTableBytes+XFormedDataSize;
            }
            wtr.Write( _headerLength );
            wtr.Write( _blockSize );
            wtr.Write( _blocks.Count );
            wtr.Write( _lastBlockSize );
            wtr.Write( startPrefixTable );
            // The second offset is the start of block data.
            wtr.Write( (long) (_headerLength+_prefixTableBytes) );

            if( UsingPrefixTable ) {
                s.Seek( startPrefixTable, System.IO.SeekOrigin.Begin);

                // The prefix segment declares all its slots but writes at most BlockCount sizes,
                // linking to the postfix segment or to -1.
                PersistBlockTableSegment(wtr, 0, _prefixTableEntries, Math.Min(_blocks.Count, _prefixTableEntries), UsingPostfixTable ? startPostfixTable : -1 );
            }
            
            if(UsingPostfixTable ) {
                s.Seek( startPostfixTable, System.IO.SeekOrigin.Begin );
            
                PersistBlockTableSegment(wtr, _prefixTableEntries, (_blocks.Count-_prefixTableEntries), _blocks.Count-_prefixTableEntries, -1 );               
            }            
            // The writer is flushed but not disposed, since disposing a BinaryWriter would close
            // the container stream.
            wtr.Flush();            
            _dirty = false;
        }
        private static readonly int _defaultBlockCount=10;
        /// <summary>
        /// 32 bytes: two 8-byte offsets and four 4-byte values.
        /// </summary>
        private static readonly int _headerLength = (
                                                sizeof(Int64)*2+ // start pos, data offset
                                                sizeof(Int32)*4); // header size, block size, block count, last block size
    }
}
