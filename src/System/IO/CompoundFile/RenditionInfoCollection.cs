/*
 * A read-only snapshot list of RenditionInfo objects that implements IList. Reads go to a private
 * ArrayList, and every mutating member throws NotSupportedException. The owner can call Invalidate
 * to drop the contents. After that, each member that calls CheckValid throws
 * InvalidOperationException instead of returning data that may no longer match the renditions it
 * was copied from. The rendition manager hands these collections out and invalidates them whenever
 * its set of renditions changes.
 */
namespace System.IO.CompoundFile {
    using System;
    using System.Windows;
    using System.Collections;

    public class RenditionInfoCollection : IList {
        // Backing list of RenditionInfo
        private ArrayList _renditions;
        // This flag is set to invalidate the collection once we're done using it.
        // Keeping reusing a collection can cause unexpected results when an in-memory object
        // is modified.
        private bool _invalid;

        internal void Invalidate() {
            // Repeated calls do nothing after the first, because _invalid is checked before the
            // list is cleared and released.
            if (!_invalid) {
                _renditions.Clear();
                _renditions = null;
                _invalid = true;
            }
        }

        // We prevent the user from accessing any properties or methods of an invalid collection.
        private void CheckValid() {
            if (_invalid)
                throw new InvalidOperationException(SR.Get(
                                                       SRID.RenditionInfoCollectionInvalid));
        }

        public RenditionInfoCollection()
        {
            _renditions = new ArrayList(0);
        }


        public RenditionInfoCollection(RenditionInfo[] renditionInfoArray)
        {
           if (renditionInfoArray == null)
                throw new ArgumentNullException("renditionInfoArray");
                
           // The array's elements are copied as given, nulls included, so Count equals the array's
           // length.
           _renditions = new ArrayList(renditionInfoArray);
        }
        
        public RenditionInfoCollection(ICollection renditionInfoArray)
        {
            if (renditionInfoArray == null)
                throw new ArgumentNullException("renditionInfoArray");
            
            if ( renditionInfoArray.Count > 0 )
            {
                _renditions = new ArrayList(renditionInfoArray.Count); // make the ArrayList exactly the right size: it can't change
                foreach (object o in renditionInfoArray)
                {
                    // Items that are not RenditionInfo, nulls included, are dropped without error,
                    // so Count can be less than the input's Count. For example, three items of
                    // which one is a string give a Count of 2.
                    RenditionInfo ri = o as RenditionInfo;
                    if ( ri != null )
                       _renditions.Add(ri);
                }
                _renditions.TrimToSize(); //get rid of excess capacity
            }
            else
            {
                // No elements found -> empty list
                _renditions = new ArrayList(0);
            }
       }

 #region IList Members

        public bool IsFixedSize {
            get { CheckValid(); return true; }
        }

        public bool IsReadOnly {
            get { CheckValid(); return true; }
        }

        object IList.this[int index] {
            get { CheckValid();  return _renditions[index]; }
            // Setting through either indexer throws even on a valid collection, in line with
            // IsReadOnly returning true.
            set { throw new NotSupportedException(); }
        }

        public RenditionInfo this[int index] {
            get { CheckValid();  return (RenditionInfo)_renditions[index]; }
            set { throw new NotSupportedException(); }
        }

        public bool Contains(object value) {
            CheckValid(); 
            return _renditions.Contains(value);
        }
        
        public bool Contains(RenditionInfo value) {
            CheckValid(); 
            return _renditions.Contains(value);
        }

        public int IndexOf(object value) {
            CheckValid(); 
            return _renditions.IndexOf(value);
        }
        
        public int IndexOf(RenditionInfo value) {
            CheckValid(); 
            return _renditions.IndexOf(value);
        }


        /// <summary>
        /// All mutators throw whether or not the collection is valid; only the owner's Invalidate
        /// ever changes the contents.
        /// </summary>
        public int Add(object value) {
            throw new NotSupportedException();
        }

        public int Add(RenditionInfo value) {
            throw new NotSupportedException();
        }

        public void Clear() {
            throw new NotSupportedException();
        }

        public void Insert(int index, object value) {
            throw new NotSupportedException();
        }

        public void Insert(int index, RenditionInfo value) {
            throw new NotSupportedException();
        }

        public void Remove(object value) {
            throw new NotSupportedException();
        }

        public void Remove(RenditionInfo value) {
            throw new NotSupportedException();
        }

        public void RemoveAt(int index) {
            throw new NotSupportedException();
        }

 #endregion

 #region ICollection Members

        public int Count {
            get { CheckValid();  return _renditions.Count; }
        }

        public bool IsSynchronized {
            get { CheckValid(); return false; }
        }

        public object SyncRoot {
            get { CheckValid(); return this; }
        }

        public void CopyTo(Array array, int index) {
            CheckValid();
            _renditions.CopyTo(array, index);
        }
        
        public void CopyTo(RenditionInfo[] array, int index) {
            CheckValid();
            _renditions.CopyTo(array, index);
        }

 #endregion

 #region IEnumerable Members

        public IEnumerator GetEnumerator() {
            CheckValid();
            // The enumerator walks the backing ArrayList. A later Invalidate clears that list, so
            // an enumeration already in progress fails on its next step.
            return _renditions.GetEnumerator();
        }

#endregion
    }
}
