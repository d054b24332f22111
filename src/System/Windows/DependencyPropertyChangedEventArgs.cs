/*
 * Carries one property change to handlers: the DependencyProperty involved plus the value before
 * and after. The property's Name is also handed to the base PropertyChangedEventArgs, so code that
 * only knows the base class still sees PropertyName.
 */
using System;
using System.Windows;

namespace System.Windows
{
    /// <summary>
    ///  Arguments of Dependency Properties Changed events
    /// </summary>
    /// <ExternalAPI/> 
    public class DependencyPropertyChangedEventArgs : System.ComponentModel.PropertyChangedEventArgs
    {
        /// <summary>
        ///  Used to construct DependencyPropertyChangedEventArgs 
        /// </summary>
        /// <param name="property"> Dependency property that the new value belongs to</param>
        /// <param name="oldValue"> Old Value </param> 
        /// <param name="newValue"> New Value </param> 
        /// <ExternalAPI/> 
        public DependencyPropertyChangedEventArgs(DependencyProperty property, Object oldValue, Object newValue)
            : base(property.Name)
        {
            // property.Name is read in the base constructor call, so a null property raises
            // NullReferenceException before any field is set.
            _property = property;
            _oldValue = oldValue;
            _newValue = newValue;
        }

        /// <summary> 
        ///  DependencyProperty to which the new value belongs
        /// </summary> 
        /// <ExternalAPI/> 
        public DependencyProperty Property
        {
            get
            {
                return _property;
            }
        }

        /// <summary> 
        ///  Old value for the DependencyProperty 
        /// </summary> 
        /// <ExternalAPI/> 
        public Object OldValue
        {
            get
            {
                return _oldValue;
            }
        }

        /// <summary> 
        ///  New value for the DependencyProperty 
        /// </summary> 
        /// <ExternalAPI/> 
        public Object NewValue
        {
            get
            {
                return _newValue;
            }
        }

        #region Data

        /// <summary>
        /// None of the three fields is reassigned after the constructor, so the details an instance
        /// reports stay fixed.
        /// </summary>
        private DependencyProperty _property;
        private object _oldValue;
        private object _newValue;
        #endregion Data
    }
}
