//---------------------------------------------------------------------------
// 
// File: LocalValueEntry.cs
//
// Description: Helper struct to hold local value info
//
//---------------------------------------------------------------------------

using System.Windows;
using System.Windows.Threading;

namespace System.Windows
{
    /// <summary>
    /// Helper struct to hold LocalValue and corresponding dependency property
    /// </summary>
    /// <ExternalAPI/> 
    public struct LocalValueEntry
    {
        /// <summary>
        /// Construct a local value entry struct
        /// </summary>
        /// <ExternalAPI/> 
        internal LocalValueEntry(DependencyProperty dp, object value)
        {
            // The constructor is internal, so only code in this assembly builds a filled entry.
            // default(LocalValueEntry) can still be made, with a null Property and a null Value.
            _dp = dp;
            _value = value;
        }
      
       #region     Data

        /// <summary>
        /// Neither field is reassigned after construction, so an entry stays a fixed pair.
        /// </summary>
        private DependencyProperty  _dp;
        private object              _value;
      
        #endregion 

        /// <summary>
        /// DependencyProperty of the value
        /// </summary>
        /// <ExternalAPI/> 
        public DependencyProperty Property
        {
            get
            {
                // For entries from LocalValueEnumerator, this is the property the value was read
                // for.
                return _dp;
            }
        }

        /// <summary>
        /// Local value 
        /// </summary>
        /// <ExternalAPI/> 
        public object Value
        {
            get
            {
                // The value passed to the constructor, returned as given; it may be null.
                return _value;
            }
        }
    }
}
