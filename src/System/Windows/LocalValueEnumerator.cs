/*
 * Lists the properties of one DependencyObject that hold a local value, giving one LocalValueEntry
 * per position. Positions below the local store's map count come from the map. Higher positions
 * come from GetExternalLocal, which climbs the object's type chain and counts the external-storage
 * properties whose ReadLocalValue result is not UnsetValue. Count adds the two parts together. It
 * is worked out again by a full walk every time it is read, including inside each MoveNext and
 * Current call. The position starts at -1, so MoveNext must return true before Current can be
 * read.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;

namespace System.Windows
{
    ///<summary>
    /// LocalValueEnumerator lists all the properties that have locally assigned
    /// values. 
    ///</summary>
    ///<ExternalAPI/> 
    public struct LocalValueEnumerator : IEnumerator
    {
        //-------------------------------------------------------------------
        //
        //  Public Methods
        //
        //-------------------------------------------------------------------
        #region Public Methods
        /// <summary>
        /// Move the enumerator on one position.
        /// </summary>
        ///<ExternalAPI/> 
        public bool MoveNext()
        {
            // At the end the index stays equal to Count and false comes back each time. Otherwise
            // the index advances and the method reports whether it is still in range. With Count 2
            // the calls go -1→0 true, 0→1 true, 1→2 false. With Count 0 the first call moves from
            // -1 to 0 and returns false.
            if (_index == Count)
            {
                return false;
            }
            else
            {
                return (++_index != Count);
            }
        }

        /// <summary>
        /// Reset the enumerator to its starting position.
        /// </summary>
        ///<ExternalAPI/> 
        public void Reset()
        {
            _index = -1;
        }
        #endregion Public Methods

        //-------------------------------------------------------------------
        //
        //  Public Properties
        //
        //-------------------------------------------------------------------
        #region Public Properties
        /// <summary>
        /// The current enumerated value.
        /// </summary>
        ///<ExternalAPI/> 
        public LocalValueEntry Current
        {
            get
            {
                // -1 means no MoveNext has run yet, or Reset was just called; Count means the
                // enumerator is past the last entry.
                if (_index == -1 || _index == Count)
                {
                    throw new InvalidOperationException(SR.Get(SRID.LocalValueEnumerationOutOfBounds));
                }

                LocalValueEntry current;

                // first check internal storage...
                if (_index < _localStore.Map.Count)
                {
                    // Each map key is an index into the registered property list, and that list
                    // turns the index back into the property.
                    current = new LocalValueEntry(
                        DependencyProperty.RegisteredPropertyList.List[_localStore.Map.Entries[_index].Key],
                        _localStore.Map.Entries[_index].Value);
                }
                else  // the requested entry is external
                {
                    DependencyProperty dp;
                    // External positions restart at zero after the map. With three map entries,
                    // index 4 asks for external entry 4 − 3 = 1, the second external property that
                    // holds a value.
                    object value = GetExternalLocal(_index - _localStore.Map.Count, out dp);

                    current = new LocalValueEntry(dp, value);
                }

                return current;
            }
        }

        /// <summary>
        /// The current enumerated value, as an object.
        /// </summary>
        object IEnumerator.Current
        {
            get
            {
                return Current;
            }
        }
        #endregion Public Properties

        //-------------------------------------------------------------------
        //
        //  Private Methods
        //
        //-------------------------------------------------------------------
        #region Private Methods
        
        internal LocalValueEnumerator(DependencyObject d, ref LocalStore localStore)
        {
            _d = d;
            _localStore = localStore;
            _index = -1;
        }

        #endregion Private Methods

        //-------------------------------------------------------------------
        //
        //  Private Properties
        //
        //-------------------------------------------------------------------
        #region Private Properties
        /// <summary>
        /// The number of properties with local values.
        /// </summary>
        ///<ExternalAPI/> 
        public int Count
        {
            get 
            { 
                // Index -1 asks GetExternalLocal for its count, which comes back as a boxed int
                // and is unboxed here. With 2 map entries and 3 external values, Count is 5.
                return (_localStore.Map.Count + (int) GetExternalLocal(-1, out _)); 
            }
        }
        #endregion Private Properties
        
         //-------------------------------------------------------------------
        //
        //  Private Methods
        //
        //-------------------------------------------------------------------
        #region Private Methods
        private object GetExternalLocal(int index, out DependencyProperty dp)
        {
            // outstandingIndex numbers only the external properties that hold a value. Derived
            // types are searched before their base types, and each list is read in order, so this
            // fixes the numbering that Current relies on.
            int outstandingIndex = 0;
            
            for (DependencyObjectType dType = _d.DependencyObjectType; dType != null; dType = dType.BaseType)
            {
                for (int i=0; i < dType.ExternalLocalStorageProperties.Count; ++i)
                {
                    dp = dType.ExternalLocalStorageProperties.List[i];
                    
                    object value = _d.ReadLocalValue(dp);

                    // read the set value to check (ReadLocalValue returns UnsetValue.Instance if this value can't be found)
                    if (value != UnsetValue.Instance)
                    {
                        // A request of -1 never matches because numbering starts at 0, so a count
                        // request always walks the whole chain.
                        if (index == outstandingIndex)
                        {
                            return value;
                        }
                        outstandingIndex ++;

                    }
                }
            }

            // this dependency object didn't have any locally-stored properties
            dp = null;
            
            // do they want the count?
            if (index == -1)
            {
                // Only a count request gets a number back. Any other index that was not reached,
                // such as 3 when three values exist, yields UnsetValue with dp set to null.
                return outstandingIndex;
            }
            
            // we didn't find the entry they wanted
            return UnsetValue.Instance;
        }

        #endregion
        
        //-------------------------------------------------------------------
        //
        //  Private Variables
        //
        //-------------------------------------------------------------------
        #region Private Variables
        int                     _index;
        /// <summary>
        /// Supplies the type chain and the ReadLocalValue calls used for the external entries.
        /// </summary>
        DependencyObject        _d;
        LocalStore              _localStore;
        #endregion Private Variables
    }
}
