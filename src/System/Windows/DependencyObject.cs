/*
 * An object whose dependency properties keep their values in a LocalStore. Reads and writes go
 * through the property's metadata for this object's type: its get, set, read-local and
 * write-local overrides replace the local store where given, SetValue refuses read-only
 * properties and values that fail the property's validation, and every set or clear runs the
 * metadata's invalidation callback.
 */
namespace System.Windows
{
    using System;

    public class DependencyObject
    {
        /// <summary>
        /// This is the type object for DependencyObject itself. An instance's own type comes from
        /// DependencyObjectType instead, which is resolved for its runtime type.
        /// </summary>
        internal static readonly DependencyObjectType DType = DependencyObjectType.FromSystemType(typeof(DependencyObject));

        private DependencyObjectType _dType;
        private LocalStore _localStore;

        public DependencyObjectType DependencyObjectType
        {
            get
            {
                if (_dType == null)
                {
                    // The type is resolved once per instance, so metadata is looked up for the
                    // derived type the object really is.
                    _dType = DependencyObjectType.FromSystemType(GetType());
                }
                return _dType;
            }
        }

        public object GetValue(DependencyProperty dp)
        {
            PropertyMetadata metadata = GetMetadata(dp);
            if (metadata.GetValueOverride != null)
            {
                // A GetValueOverride answers alone: neither the local value nor the default is
                // consulted.
                return metadata.GetValueOverride(this);
            }
            object value = ReadLocalValue(dp, metadata);
            // When no local value is set, the metadata's default for this object's type is
            // returned.
            return (value != UnsetValue.Instance) ? value : metadata.DefaultValue;
        }

        public void SetValue(DependencyProperty dp, object value)
        {
            PropertyMetadata metadata = GetMetadata(dp);
            // The read-only and validation checks come before any store is written. A refused
            // value therefore leaves the old value and runs no invalidation callback.
            if (metadata.ReadOnly)
            {
                throw new InvalidOperationException(SR.Get(SRID.PropertyIsReadOnly, new object[] { dp.Name }));
            }
            if (!dp.IsValidValue(value))
            {
                throw new ArgumentException(SR.Get(SRID.InvalidPropertyValue, new object[] { value, dp.Name }));
            }
            if (metadata.SetValueOverride != null)
            {
                metadata.SetValueOverride(this, value);
            }
            else
            {
                WriteLocalValue(dp, metadata, value);
            }
            Invalidate(metadata);
        }

        public void ClearValue(DependencyProperty dp)
        {
            PropertyMetadata metadata = GetMetadata(dp);
            // Clearing skips the read-only and validation checks of SetValue, but it still runs
            // the invalidation callback.
            WriteLocalValue(dp, metadata, UnsetValue.Instance);
            Invalidate(metadata);
        }

        public object ReadLocalValue(DependencyProperty dp)
        {
            return ReadLocalValue(dp, GetMetadata(dp));
        }

        public LocalValueEnumerator GetLocalValueEnumerator()
        {
            // The enumerator is given the store field by reference rather than a copy of it.
            return new LocalValueEnumerator(this, ref _localStore);
        }

        private PropertyMetadata GetMetadata(DependencyProperty dp)
        {
            if (dp == null)
            {
                throw new ArgumentNullException("dp");
            }
            // The metadata depends on this object's DependencyObjectType, so two objects of
            // different types can see different overrides and defaults for one property.
            return dp.GetMetadata(DependencyObjectType);
        }

        private object ReadLocalValue(DependencyProperty dp, PropertyMetadata metadata)
        {
            if (metadata.ReadLocalValueOverride != null)
            {
                return metadata.ReadLocalValueOverride(this);
            }
            // An absent entry and a stored null both read as UnsetValue.Instance.
            return _localStore[dp] ?? UnsetValue.Instance;
        }

        // UnsetValue.Instance clears the value.
        private void WriteLocalValue(DependencyProperty dp, PropertyMetadata metadata, object value)
        {
            if (metadata.WriteLocalValueOverride != null)
            {
                metadata.WriteLocalValueOverride(this, value);
            }
            else
            {
                // UnsetValue.Instance is stored as null, which is the same as the absent entry
                // that ReadLocalValue treats as unset.
                _localStore[dp] = (value == UnsetValue.Instance) ? null : value;
            }
        }

        private void Invalidate(PropertyMetadata metadata)
        {
            if (metadata.PropertyInvalidatedCallback != null)
            {
                metadata.PropertyInvalidatedCallback(this);
            }
        }
    }
}
