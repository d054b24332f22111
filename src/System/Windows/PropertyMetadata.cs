/*
 * Holds the per-type settings for a dependency property: default value, invalidation callback,
 * four value-access hooks and a read-only flag. Each setter records a bit in _modified and throws
 * once the instance is sealed. DependencyProperty.OverrideMetadata passes an unsealed instance to
 * InvokeMerge, which fills unset parts from the base type's metadata, and then to Seal, which runs
 * OnApply and freezes it. RegisterAttached seals a property's default metadata without any merge.
 */
using MS.Utility;
namespace System.Windows
{
    using System;

    public class PropertyMetadata
    {
        /// <summary>
        /// Distinct bit flags for _modified, one per setting, passed by the setters.
        /// </summary>
        private const int DefaultValueID = 1;
        private const int PropertyInvalidatedCallbackID = 2;
        private const int GetValueOverrideID = 4;
        private const int SetValueOverrideID = 8;
        private const int ReadLocalValueOverrideID = 0x10;
        private const int WriteLocalValueOverrideID = 0x20;
        private const int ReadOnlyID = 0x40;
        private object _defaultValue;
        private PropertyInvalidatedCallback _propertyInvalidatedCallback;
        private GetValueOverride _getValueOverride;
        private SetValueOverride _setValueOverride;
        private ReadLocalValueOverride _readLocalValueOverride;
        private WriteLocalValueOverride _writeLocalValueOverride;
        private bool _readOnly;
        /// <summary>
        /// OR of the ID bits for every setter that has run. Merge and IsDefaultValueModified read
        /// only the default-value bit, so an explicitly set null default is kept rather than
        /// inherited.
        /// </summary>
        private int _modified;
        /// <summary>
        /// Set by Seal. Once true, every setter and Merge throw InvalidOperationException.
        /// </summary>
        internal bool Sealed;

        /// <summary>
        /// Leaves every setting unset. After a merge, the default value and every hook come from
        /// the base metadata.
        /// </summary>
        public PropertyMetadata()
        {
        }

        /// <summary>
        /// The constructors assign through the public setters, so they pass the same checks and
        /// mark the same modified bits.
        /// </summary>
        public PropertyMetadata(object defaultValue)
        {
            this.DefaultValue = defaultValue;
        }

        public PropertyMetadata(object defaultValue, bool readOnly)
        {
            this.DefaultValue = defaultValue;
            this.ReadOnly = readOnly;
        }

        public PropertyMetadata(object defaultValue, bool readOnly, PropertyInvalidatedCallback propertyInvalidatedCallback, GetValueOverride getValueOverride)
        {
            this.DefaultValue = defaultValue;
            this.ReadOnly = readOnly;
            this.PropertyInvalidatedCallback = propertyInvalidatedCallback;
            this.GetValueOverride = getValueOverride;
        }

        public PropertyMetadata(PropertyInvalidatedCallback propertyInvalidatedCallback)
        {
            this.PropertyInvalidatedCallback = propertyInvalidatedCallback;
        }

        public PropertyMetadata(GetValueOverride getValueCallback)
        {
            this.GetValueOverride = getValueCallback;
        }

        public PropertyMetadata(SetValueOverride setValueCallback)
        {
            this.SetValueOverride = setValueCallback;
        }

        public PropertyMetadata(GetValueOverride getValueCallback, SetValueOverride setValueCallback)
        {
            this.GetValueOverride = getValueCallback;
            this.SetValueOverride = setValueCallback;
        }

        public PropertyMetadata(PropertyInvalidatedCallback propertyInvalidatedCallback, GetValueOverride getValueCallback)
        {
            this.PropertyInvalidatedCallback = propertyInvalidatedCallback;
            this.GetValueOverride = getValueCallback;
        }

        public PropertyMetadata(PropertyInvalidatedCallback propertyInvalidatedCallback, GetValueOverride getValueCallback, SetValueOverride setValueCallback)
        {
            this.PropertyInvalidatedCallback = propertyInvalidatedCallback;
            this.GetValueOverride = getValueCallback;
            this.SetValueOverride = setValueCallback;
        }

        public PropertyMetadata(object defaultValue, PropertyInvalidatedCallback propertyInvalidatedCallback)
        {
            this.DefaultValue = defaultValue;
            this.PropertyInvalidatedCallback = propertyInvalidatedCallback;
        }

        public PropertyMetadata(object defaultValue, PropertyInvalidatedCallback propertyInvalidatedCallback, GetValueOverride getValueCallback)
        {
            this.DefaultValue = defaultValue;
            this.PropertyInvalidatedCallback = propertyInvalidatedCallback;
            this.GetValueOverride = getValueCallback;
        }

        public PropertyMetadata(object defaultValue, PropertyInvalidatedCallback propertyInvalidatedCallback, GetValueOverride getValueCallback, SetValueOverride setValueCallback)
        {
            this.DefaultValue = defaultValue;
            this.PropertyInvalidatedCallback = propertyInvalidatedCallback;
            this.GetValueOverride = getValueCallback;
            this.SetValueOverride = setValueCallback;
        }

        public object DefaultValue
        {
            get
            {
                return this._defaultValue;
            }
            set
            {
                if (this.Sealed)
                {
                    throw new InvalidOperationException(SR.Get(SRID.TypeMetadataCannotChangeAfterUse));
                }
                // UnsetValue.Instance is refused as a default value.
                if (value == System.Windows.UnsetValue.Instance)
                {
                    throw new ArgumentException(SR.Get(SRID.DefaultValueMayNotBeUnset));
                }
                // A Changeable default is replaced by what ChangeableHelper.UseChangeable returns
                // with ForceUnchangeable, and that result is what gets stored.
                Changeable changeable = value as Changeable;
                if (changeable != null)
                {
                    value = ChangeableHelper.UseChangeable(changeable, null, System.Windows.ChangeableUsageOverride.ForceUnchangeable);
                }
                this._defaultValue = value;
                this.SetModified(DefaultValueID);
            }
        }

        public PropertyInvalidatedCallback PropertyInvalidatedCallback
        {
            get
            {
                return this._propertyInvalidatedCallback;
            }
            set
            {
                if (this.Sealed)
                {
                    throw new InvalidOperationException(SR.Get(SRID.TypeMetadataCannotChangeAfterUse));
                }
                this._propertyInvalidatedCallback = value;
                this.SetModified(PropertyInvalidatedCallbackID);
            }
        }

        public GetValueOverride GetValueOverride
        {
            get
            {
                return this._getValueOverride;
            }
            set
            {
                if (this.Sealed)
                {
                    throw new InvalidOperationException(SR.Get(SRID.TypeMetadataCannotChangeAfterUse));
                }
                this._getValueOverride = value;
                this.SetModified(GetValueOverrideID);
            }
        }

        public SetValueOverride SetValueOverride
        {
            get
            {
                return this._setValueOverride;
            }
            set
            {
                if (this.Sealed)
                {
                    throw new InvalidOperationException(SR.Get(SRID.TypeMetadataCannotChangeAfterUse));
                }
                this._setValueOverride = value;
                this.SetModified(SetValueOverrideID);
            }
        }

        public ReadLocalValueOverride ReadLocalValueOverride
        {
            get
            {
                return this._readLocalValueOverride;
            }
            set
            {
                if (this.Sealed)
                {
                    throw new InvalidOperationException(SR.Get(SRID.TypeMetadataCannotChangeAfterUse));
                }
                this._readLocalValueOverride = value;
                this.SetModified(ReadLocalValueOverrideID);
            }
        }

        public WriteLocalValueOverride WriteLocalValueOverride
        {
            get
            {
                return this._writeLocalValueOverride;
            }
            set
            {
                if (this.Sealed)
                {
                    throw new InvalidOperationException(SR.Get(SRID.TypeMetadataCannotChangeAfterUse));
                }
                this._writeLocalValueOverride = value;
                this.SetModified(WriteLocalValueOverrideID);
            }
        }

        /// <summary>
        /// Merge ORs this flag with the base's, so once a base type's metadata is read-only, a
        /// derived one cannot turn it off.
        /// </summary>
        public bool ReadOnly
        {
            get
            {
                return this._readOnly;
            }
            set
            {
                if (this.Sealed)
                {
                    throw new InvalidOperationException(SR.Get(SRID.TypeMetadataCannotChangeAfterUse));
                }
                this._readOnly = value;
                this.SetModified(ReadOnlyID);
            }
        }

        /// <summary>
        /// Completes this instance from the base type's metadata, writing fields directly so the
        /// modified bits stay as they are. The default is inherited only if none was set here, and
        /// each of the four hooks only if it is null here. Invalidation callbacks are chained, this
        /// one first and then the base chain, and read-only is ORed. Example: base has callback A
        /// and read-only true, this has callback B and default 5. The result has default 5, runs B
        /// then A, and is read-only.
        /// </summary>
        protected virtual void Merge(PropertyMetadata baseMetadata, DependencyProperty dp)
        {
            if (baseMetadata == null)
            {
                throw new ArgumentNullException("baseMetadata");
            }
            if (this.Sealed)
            {
                throw new InvalidOperationException(SR.Get(SRID.TypeMetadataCannotChangeAfterUse));
            }
            if (!this.IsModified(DefaultValueID))
            {
                this._defaultValue = baseMetadata.DefaultValue;
            }
            this._propertyInvalidatedCallback = (PropertyInvalidatedCallback) Delegate.Combine(this._propertyInvalidatedCallback, baseMetadata.PropertyInvalidatedCallback);
            if (this._getValueOverride == null)
            {
                this._getValueOverride = baseMetadata.GetValueOverride;
            }
            if (this._setValueOverride == null)
            {
                this._setValueOverride = baseMetadata.SetValueOverride;
            }
            if (this._readLocalValueOverride == null)
            {
                this._readLocalValueOverride = baseMetadata.ReadLocalValueOverride;
            }
            if (this._writeLocalValueOverride == null)
            {
                this._writeLocalValueOverride = baseMetadata.WriteLocalValueOverride;
            }
            this._readOnly |= baseMetadata.ReadOnly;
        }

        /// <summary>
        /// Internal entry point that lets DependencyProperty reach the protected virtual Merge.
        /// </summary>
        internal void InvokeMerge(PropertyMetadata baseMetadata, DependencyProperty dp)
        {
            this.Merge(baseMetadata, dp);
        }

        /// <summary>
        /// Runs inside Seal just before Sealed is set, so an override can still assign settings
        /// here. The base version does nothing.
        /// </summary>
        protected virtual void OnApply(DependencyProperty dp, Type targetType)
        {
        }

        protected bool IsSealed
        {
            get
            {
                return this.Sealed;
            }
        }

        /// <summary>
        /// OnApply must come first, because once Sealed is true any setter it calls would throw.
        /// targetType is null when a property's default metadata is sealed.
        /// </summary>
        internal void Seal(DependencyProperty dp, Type targetType)
        {
            this.OnApply(dp, targetType);
            this.Sealed = true;
        }

        /// <summary>
        /// Lets OverrideMetadata validate the default value only when this metadata set one itself,
        /// and not one still unset before merging.
        /// </summary>
        internal bool IsDefaultValueModified
        {
            get
            {
                return this.IsModified(DefaultValueID);
            }
        }

        private void SetModified(int id)
        {
            this._modified |= id;
        }

        private bool IsModified(int id)
        {
            return ((id & this._modified) != 0);
        }
    }
}
