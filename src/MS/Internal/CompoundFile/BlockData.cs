/*
 * Holds the in-memory block cache. CacheEntry wraps one block-sized buffer with its block id, used
 * length and state flags. MruList keeps a fixed set of entries plus a separate array of slot
 * indices, ordered from most to least recently used. Entries never change slots; Promote and Sort
 * only reorder the index array, so callers address entries by position, and the eviction end is
 * the last position.
 */
using System;
using System.Windows;

namespace MS.Internal.CompoundFile
{
    /// <summary>
    /// Wrapper for a block of data that will be held in memory
    /// </summary>    
    internal class CacheEntry {
        private byte[]      _buf;           // block buffer;        
        private int         _id;            // ID of my block
        private bool        _dirty;
        private int         _usedBytes; 
        private bool        _transformed; // flags that data in buffer has been transformed
        private bool        _newBlock;    // this a new block
        
        internal CacheEntry( int blockSize)
        {
            // The cleared state has ID -2, which matches no block; zero used bytes, which marks
            // the entry free; and Transformed set to true.
            Clear();
            
            // A non-positive blockSize leaves Buffer null, which ReadFromStream rejects as corrupt
            // whenever a block has stored data.
            if ( blockSize > 0) {
                _buf = new Byte[blockSize];
            }
            
        }
        
        /// <summary>
        /// Resets metadata only; the buffer keeps its old bytes, which UsedBytes 0 makes
        /// irrelevant.
        /// </summary>
        internal void Clear()
        {
            _id          = -2;        
            _dirty       = false;
            _usedBytes   = 0;
            _transformed = true;
            _newBlock = false;
        }

        /// <summary>
        /// Zeroes the whole buffer but leaves UsedBytes and the flags unchanged.
        /// </summary>
        internal void ZeroBuffer()
        {
            if( _buf != null ) {
                Array.Clear( _buf, 0, _buf.Length );
            }
        }
        
        internal bool Dirty
        {
            get {return _dirty;}
            set {_dirty=value;}
        }
        internal bool NewBlock
        {
            get {return _newBlock;}
            set {_newBlock=value;}
        }
        internal int UsedBytes
        {
            get {return _usedBytes;}
            set {_usedBytes=value;}
        }

        internal bool Transformed
        {
            get {return _transformed;}
            set {_transformed=value;}
        }
        internal int ID
        {
            get {return _id;}
            set {_id=value;}    
        }
        internal byte[] Buffer
        {  get {return _buf;}  }
    }
    
    //
    // MRU cache
    //
    
    internal class MruList {
        private CacheEntry[] list;  // the cache: contains block data    
        /// <summary>
        /// Position 0 holds the slot of the most recently used entry, and the last position holds
        /// the next one to evict.
        /// </summary>
        private int[]        order; // MRU order: contains indices to the block of the cache
        /// <summary>
        /// CTOR for an MRU list
        /// </summary>
        internal MruList( int size, int blockSize)
        {
            list = new CacheEntry[size];
            order = new int[size];
            for ( int i=0; i < size; i++) {
                order[i] = i;
                list[i] = new CacheEntry( blockSize );
            }
        }

        /// <summary>
        /// Scans slots directly, since order does not affect the count.
        /// </summary>
        internal int NewBlocks
        {
            get {
                int newBlocks=0;
                for ( int i=0; i < list.Length; i++) {
                    if (list[i].NewBlock)
                        newBlocks++;
                }
                return newBlocks;
            }
        }
        
        /// <summary>
        /// The number of elements in the cache.
        /// </summary>
        internal int Count
        {
            get {return(list.Length);}
        }
        /// <summary>
        /// Access the cache in MRU order.
        /// </summary>
        internal CacheEntry this[int i]
        {
            // Position i maps through order to a slot.
            get { return list[order[i]];}
        }
        
        /// <summary>
        /// Puts the given cachentry onto the head of the list.  Returns the element.
        /// </summary>
        internal CacheEntry Promote( int index)
        {
            // Example: order [2,0,1] with Promote(2) shifts positions 0 and 1 down and yields
            // [1,2,0]; the promoted entry is returned.
            int  j     = index;
            int  first = order[index];
            for ( ; j > 0; j--) { 
                order[j] = order[j-1];
            }
            order[0] = first;
            return list[order[0]];
        }
        /// <summary>
        /// Sort the cache into ascending order by ID.... bubble sort....
        /// </summary>
        internal void Sort()
        {
            // Bubble sort of order by entry ID, repeated until a pass makes no swap; cleared
            // entries (ID -2) end up first.
            bool change;
            
            do {                
                change = false;
                for ( int i=0; i < list.Length-1; i++) {     
                    if ( list[order[i]].ID > list[order[i+1]].ID ) {                
                        int tmp = order[i];
                        order[i] = order[i+1];
                        order[i+1] = tmp;
                        change = true;
                    }
                }
            } while ( change );                                 
        }
    }
}
