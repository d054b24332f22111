/*
 * Holds an ordered list of CompoundFileReference items on top of an ArrayList. Null entries are
 * accepted, while any other object type is rejected with ArrayTypeMismatchException on each
 * untyped insertion path. A read-only flag, fixed at construction, makes every mutating member
 * throw NotSupportedException. Invalidate drops the backing list, after which every member, reads
 * included, throws InvalidOperationException. Every non-constructor member starts with CheckValid,
 * which tests the invalid state before the read-only state. The signature manager builds these
 * lists from its reference map and copies caller-supplied ones before signing.
 */
namespace System.IO.CompoundFile
{
    using System.Windows;
    using MS.Internal.CompoundFile;

    /// <summary>
    ///     CompoundFileReferenceCollection
    /// </summary>
    public class CompoundFileReferenceCollection : System.Collections.IList
    {
        /// <summary>
        /// Backing store. Invalidate sets it to null, which is why every member must pass
        /// CheckValid before touching it.
        /// </summary>
        private System.Collections.ArrayList _references;
        /// <summary>
        /// Set only by the constructors and never changed afterwards. When true, writes throw, and
        /// IsFixedSize and IsReadOnly both report it.
        /// </summary>
        private System.Boolean _readOnly = false;
        /// <summary>
        /// Once true it stays true, because Invalidate is its only writer and never resets it.
        /// </summary>
        private System.Boolean _invalid = false;

        // The _invalid flag is initialized as false and set to true only when GC is called.
        internal void Invalidate()
        {
            // The guard makes a second Invalidate call do nothing.
            if (!_invalid)
            {
                _references = null;
                _invalid = true;
            }
        }

        /// <summary>
        /// writeRequest is true for members that would change the list. Reads pass false, so they
        /// fail only after invalidation: Count on a valid read-only collection returns normally,
        /// while Add on it throws NotSupportedException.
        /// </summary>
        private void CheckValid(bool writeRequest)
        {
            if (_invalid)
            {
                throw new System.InvalidOperationException(SR.Get(SRID.CollectionInvalid));
            }
            if (writeRequest == true && _readOnly == true)
            {
                throw new System.NotSupportedException(SR.Get(SRID.CollectionReadOnly));
            }
        }

        /// <summary>
        ///     CompoundFileReferenceCollection default constructor
        /// </summary>
        public CompoundFileReferenceCollection()
        {
            // Starts with capacity 0; the ArrayList grows on the first Add.
            _references = new System.Collections.ArrayList(0);
        }

        /// <summary>
        ///     CompoundFileReferenceCollection constructor
        /// </summary>
        /// <param name="count">int</param>
        public CompoundFileReferenceCollection(int count)
        {
            // count is only the starting capacity, so the collection still starts empty: new
            // CompoundFileReferenceCollection(5) has Count 0.
            _references = new System.Collections.ArrayList(count);
        }

        /// <summary>
        ///     CompoundFileReferenceCollection constructor
        /// </summary>
        /// <param name="readOnly">Boolean</param>
        public CompoundFileReferenceCollection(bool readOnly) : this(0)
        {
            // Chains to an empty list, so a collection built read-only this way stays empty for
            // its whole life, since Add and Insert always throw.
            _readOnly = readOnly;
        }

        /// <summary>
        ///     CompoundFileReferenceCollection constructor
        /// </summary>
        /// <param name="referenceArray">CompoundFileReference[]</param>
        public CompoundFileReferenceCollection(CompoundFileReference[] referenceArray)
            : this(referenceArray, false)
        {
        }


        /// <summary>
        ///     CompoundFileReferenceCollection constructor
        /// </summary>
        /// <param name="referenceArray">CompoundFileReference[]</param>
        /// <param name="readOnly">Boolean</param>
        public CompoundFileReferenceCollection(CompoundFileReference[] referenceArray,
                                               bool readOnly)
        {
            if (referenceArray == null)
            {
                ContainerUtilities.CheckAgainstNull(referenceArray, "referenceArray");
            }

            _readOnly = readOnly;
            // The typed array needs no per-element type check, and its null elements are copied in
            // as they are. ArrayList copies the elements, so later changes to the array do not
            // show up here.
            _references = new System.Collections.ArrayList(referenceArray);
        }

        /// <summary>
        ///     CompoundFileReferenceCollection constructor
        /// </summary>
        /// <param name="referenceArray">ICollection</param>
        public CompoundFileReferenceCollection(System.Collections.ICollection referenceArray)
            : this(referenceArray, false)
        {
        }

        /// <summary>
        ///     CompoundFileReferenceCollection constructor
        /// </summary>
        /// <param name="referenceArray">ICollection</param>
        /// <param name="readOnly">Boolean</param>
        public CompoundFileReferenceCollection(System.Collections.ICollection referenceArray,
                                               bool readOnly)
        {
            _readOnly = readOnly;

            if (referenceArray == null)
            {
                ContainerUtilities.CheckAgainstNull(referenceArray, "referenceArray");
            }

            // Every element is checked before anything is copied. Nulls pass, while a string
            // element, for example, throws ArrayTypeMismatchException.
            foreach (object o in referenceArray)
            {
                if ((o != null) && ((o as CompoundFileReference) == null))
                {
                    throw new System.ArrayTypeMismatchException(SR.Get(SRID.CFRExpected));
                }
            }

            // Copying the elements lets the caller's collection be released; Sign relies on this
            // copy.
            _references = new System.Collections.ArrayList(referenceArray);
        }

        #region IList Members (implicit)

        /// <summary>
        ///     IsFixedSize
        /// </summary>
        public bool IsFixedSize
        {
            get
            {
                CheckValid(false);
                // A read-only collection is also reported as fixed-size; a writable one can grow
                // and shrink.
                return _readOnly;
            }
        }

        /// <summary>
        ///     IsReadOnly
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                CheckValid(false);
                return _readOnly;
            }
        }

        /// <summary>
        ///     IList index operator
        /// </summary>
        /// <value>object type</value>
        object System.Collections.IList.this[int index]
        {
            get
            {
                CheckValid(false);
                // ArrayList throws ArgumentOutOfRangeException for an index outside 0 to Count-1.
                return _references[index];
            }

            set
            {
                CheckValid(true);
                // Applies the same type rule as Add and Insert: only null or a
                // CompoundFileReference is allowed.
                if ((value != null) && !(value is CompoundFileReference))
                {
                    throw new System.ArrayTypeMismatchException(SR.Get(SRID.CFRExpected));
                }
                _references[index] = value;
            }
        }

        /// <summary>
        ///     index operator against CompoundFileReference
        /// </summary>
        public CompoundFileReference this[int index]
        {
            get
            {
                CheckValid(false);
                // The cast cannot fail, because every insertion path admits only nulls and
                // CompoundFileReference objects.
                return (CompoundFileReference)_references[index];
            }

            set
            {
                CheckValid(true);
                // No type test is needed here because the parameter is already typed.
                _references[index] = value;
            }
        }

        /// <summary>
        ///     Contains
        /// </summary>
        /// <param name="value">object</param>
        public bool Contains(object value)
        {
            CheckValid(false);
            // ArrayList compares items with Equals, and a null value finds a stored null.
            return _references.Contains(value);
        }

        /// <summary>
        ///     IndexOf
        /// </summary>
        /// <param name="value">object</param>
        public int IndexOf(object value)
        {
            CheckValid(false);
            return _references.IndexOf(value);
        }

        /// <summary>
        ///     Add
        /// </summary>
        /// <param name="value">object</param>
        public int Add(object value)
        {
            CheckValid(true);
            if ((value != null) && !(value is CompoundFileReference))
            {
                throw new System.ArrayTypeMismatchException(SR.Get(SRID.CFRExpected));
            }
            // Returns the zero-based position of the new item, which equals the Count before the
            // call.
            return _references.Add(value);
        }

        /// <summary>
        ///     Clear
        /// </summary>
        public void Clear()
        {
            CheckValid(true);
            _references.Clear();
        }

        /// <summary>
        ///     Insert
        /// </summary>
        /// <param name="index">int</param>
        /// <param name="value">object</param>
        public void Insert(int index, object value)
        {
            CheckValid(true);
            if ((value != null) && !(value is CompoundFileReference))
            {
                throw new System.ArrayTypeMismatchException(SR.Get(SRID.CFRExpected));
            }
            // Valid positions run from 0 to Count inclusive; inserting at Count appends.
            _references.Insert(index, value);
        }

        /// <summary>
        ///     Remove
        /// </summary>
        /// <param name="value">object</param>
        public void Remove(object value)
        {
            CheckValid(true);
            // Removes only the first equal item and does nothing if there is none.
            _references.Remove(value);
        }

        /// <summary>
        ///     RemoveAt
        /// </summary>
        /// <param name="index">integer</param>
        public void RemoveAt(int index)
        {
            CheckValid(true);
            _references.RemoveAt(index);
        }

        #endregion

        #region ICollection Members (implicit)

        /// <summary>
        ///     Count
        /// </summary>
        public int Count
        {
            get
            {
                CheckValid(false);
                return _references.Count;
            }
        }

        /// <summary>
        ///     IsSynchronized
        /// </summary>
        public bool IsSynchronized
        {
            get
            {
                CheckValid(false);
                return false;
            }
        }

        /// <summary>
        ///     SyncRoot
        /// </summary>
        public object SyncRoot
        {
            get
            {
                CheckValid(false);
                // The collection itself is the object callers lock on through SyncRoot.
                return this;
            }
        }

        /// <summary>
        ///     CopyTo
        /// </summary>
        /// <param name="array">Array</param>
        /// <param name="index">integer</param>
        public void CopyTo(System.Array array,
                        int index)
        {
            CheckValid(false);
            // ArrayList.CopyTo throws if the target array has too little room from index onward.
            _references.CopyTo(array, index);
        }

        /// <summary>
        ///     CopyTo
        /// </summary>
        /// <param name="array">CompoundFileReference[]</param>
        /// <param name="index">integer</param>
        public void CopyTo(CompoundFileReference[] array,
                        int index)
        {
            CheckValid(false);
            // Typed overload; null entries in the list are copied into the array as null.
            _references.CopyTo(array, index);
        }

        #endregion

        #region IEnumerable Members (implicit)

        /// <summary>
        ///     GetEnumerator
        /// </summary>
        /// <returns>IEnumerator</returns>
        public System.Collections.IEnumerator GetEnumerator()
        {
            CheckValid(false);
            // The enumerator throws on MoveNext if the list changes during enumeration. An
            // enumerator obtained before Invalidate keeps walking the old list.
            return _references.GetEnumerator();
        }

        #endregion
    }
}
