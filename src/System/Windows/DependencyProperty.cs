/*
 * Registers named properties, keeps their per-type metadata and checks candidate values.
 * RegisterAttached validates its arguments, builds and seals default metadata, and records the
 * property under a (name, owner type) key. Register then applies the owner's metadata through
 * OverrideMetadata. OverrideMetadata stores sealed metadata in MetadataList at the type's ID after
 * merging it with the base type's metadata. GetMetadata fills any missing slots lazily by copying
 * the nearest resolved ancestor's entry. FromName searches the key table up the owner's base-type
 * chain.
 */
using MS.Utility;
namespace System.Windows
{
    using System;
    using System.Collections;
    using System.Runtime.CompilerServices;

    public sealed class DependencyProperty
    {
        private string _name;
        private Type _propertyType;
        private Type _ownerType;
        private PropertyMetadata _defaultMetadata;
        private ValidateValueCallback _validateValueCallback;
        /// <summary>
        /// Indexed by DependencyObjectType.ID. Each slot holds the metadata in effect for that
        /// type, once it has been resolved or overridden.
        /// </summary>
        internal PropertyMetadataList MetadataList = new PropertyMetadataList();
        /// <summary>
        /// Every constructed property, appended in the constructor. 0x180 is only the starting
        /// capacity.
        /// </summary>
        internal static DependencyPropertyList RegisteredPropertyList = new DependencyPropertyList(0x180);
        private int _globalIndex;
        /// <summary>
        /// Source for each property's GlobalIndex, incremented once per constructed property.
        /// </summary>
        private static int GlobalIndexCount = 0;
        /// <summary>
        /// Maps FromNameKey(name, owner type) to the property. Access goes through a lock on
        /// Synchronized.
        /// </summary>
        private static Hashtable PropertyFromName = new Hashtable();
        internal static object Synchronized = new object();

        /// <summary>
        /// Each instance takes the next GlobalIndex and adds itself to RegisteredPropertyList as it
        /// is created.
        /// </summary>
        private DependencyProperty(string name, Type propertyType, Type ownerType, PropertyMetadata defaultMetadata, ValidateValueCallback validateValueCallback)
        {
            this._name = name;
            this._propertyType = propertyType;
            this._ownerType = ownerType;
            this._defaultMetadata = defaultMetadata;
            this._validateValueCallback = validateValueCallback;
            lock (Synchronized)
            {
                this._globalIndex = GlobalIndexCount++;
                RegisteredPropertyList.Add(this);
            }
        }

        public DependencyProperty AddOwner(Type ownerType)
        {
            return this.AddOwner(ownerType, null);
        }

        /// <summary>
        /// Makes the same property findable under another owner type by adding a name entry for
        /// that type, and returns this same instance. The name must not already be taken for
        /// ownerType. Metadata, if given, goes through OverrideMetadata.
        /// </summary>
        public DependencyProperty AddOwner(Type ownerType, PropertyMetadata typeMetadata)
        {
            if (ownerType == null)
            {
                throw new ArgumentNullException("ownerType");
            }
            FromNameKey key = new FromNameKey(this.Name, ownerType);
            lock (Synchronized)
            {
                if (PropertyFromName.Contains(key))
                {
                    throw new ArgumentException(SR.Get(SRID.PropertyAlreadyRegistered, new object[] { this.Name, ownerType.Name }));
                }
                PropertyFromName[key] = this;
            }
            if (typeMetadata != null)
            {
                this.OverrideMetadata(ownerType, typeMetadata);
            }
            return this;
        }

        /// <summary>
        /// Stores typeMetadata for forType and seals it. It must be unsealed, forType must derive
        /// from DependencyObject, and its class must be the base metadata's class or derived from
        /// it. The slot for forType must still be empty. An earlier override or a GetMetadata
        /// lookup that resolved this type both fill it, after which this throws.
        /// </summary>
        public void OverrideMetadata(Type forType, PropertyMetadata typeMetadata)
        {
            if (forType == null)
            {
                throw new ArgumentNullException("forType");
            }
            if (typeMetadata == null)
            {
                throw new ArgumentNullException("typeMetadata");
            }
            if (typeMetadata.Sealed)
            {
                throw new ArgumentException(SR.Get(SRID.TypeMetadataAlreadyInUse));
            }
            if (!typeof(DependencyObject).IsAssignableFrom(forType))
            {
                throw new ArgumentException(SR.Get(SRID.TypeMustBeDependencyObjectDerived, new object[] { forType.Name }));
            }
            // Only a default set on this metadata is checked here, including the
            // ValidateValueCallback. An unset default is inherited during the merge below.
            if (typeMetadata.IsDefaultValueModified && !this.IsValidValue(typeMetadata.DefaultValue))
            {
                throw new ArgumentException(SR.Get(SRID.DefaultValuePropertyTypeMismatch));
            }
            DependencyObjectType dTypeThatOwnsThis = DependencyObjectType.FromSystemType(forType);
            PropertyMetadata baseMetadata = this.GetMetadata(dTypeThatOwnsThis.BaseType);
            if (!baseMetadata.GetType().IsAssignableFrom(typeMetadata.GetType()))
            {
                throw new ArgumentException(SR.Get(SRID.OverridingMetadataDoesNotMatchBaseMetadataType));
            }
            lock (this)
            {
                this.MetadataList.EnsureIndex(dTypeThatOwnsThis.ID);
                if (this.MetadataList.List[dTypeThatOwnsThis.ID] != null)
                {
                    throw new ArgumentException(SR.Get(SRID.TypeMetadataAlreadyRegistered, new object[] { forType.Name }));
                }
                this.MetadataList.List[dTypeThatOwnsThis.ID] = typeMetadata;
            }
            // Only this metadata's own callback goes onto the type here, because the merge that
            // chains in the base callbacks runs afterwards.
            if (typeMetadata.PropertyInvalidatedCallback != null)
            {
                dTypeThatOwnsThis.InvalidationCallbacks = (PropertyInvalidatedCallback) Delegate.Combine(dTypeThatOwnsThis.InvalidationCallbacks, typeMetadata.PropertyInvalidatedCallback);
            }
            // A property with a ReadLocalValueOverride is listed on the owning type under a lock
            // on that type object.
            if (typeMetadata.ReadLocalValueOverride != null)
            {
                lock (dTypeThatOwnsThis)
                {
                    dTypeThatOwnsThis.ExternalLocalStorageProperties.Add(this);
                }
            }
            // Merge must come before Seal, since Merge throws on sealed metadata.
            typeMetadata.InvokeMerge(baseMetadata, this);
            typeMetadata.Seal(this, forType);
        }

        public PropertyMetadata GetMetadata(Type forType)
        {
            if (forType == null)
            {
                throw new ArgumentNullException("forType");
            }
            return this.GetMetadata(DependencyObjectType.FromSystemType(forType));
        }

        public PropertyMetadata GetMetadata(DependencyObject d)
        {
            if (d == null)
            {
                throw new ArgumentNullException("d");
            }
            return this.GetMetadata(d.DependencyObjectType);
        }

        /// <summary>
        /// Resolves lazily and caches. An empty slot is filled with the base type's metadata, found
        /// by recursion, or with the default metadata at the root. The recursion takes the lock on
        /// this again, which Monitor allows on the same thread. Example: C derives from B, with an
        /// override only on B. GetMetadata(C) stores and returns B's instance in C's slot.
        /// </summary>
        internal PropertyMetadata GetMetadata(DependencyObjectType dType)
        {
            if (!this.MetadataList.IsValidIndex(dType.ID) || (this.MetadataList.List[dType.ID] == null))
            {
                lock (this)
                {
                    this.MetadataList.EnsureIndex(dType.ID);
                    // An override stored by another thread before the lock was taken is kept.
                    if (this.MetadataList.List[dType.ID] == null)
                    {
                        if (dType.BaseType != null)
                        {
                            this.MetadataList.List[dType.ID] = this.GetMetadata(dType.BaseType);
                        }
                        else
                        {
                            this.MetadataList.List[dType.ID] = this._defaultMetadata;
                        }
                    }
                }
            }
            return this.MetadataList.List[dType.ID];
        }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType)
        {
            return Register(name, propertyType, ownerType, null, null);
        }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            return Register(name, propertyType, ownerType, typeMetadata, null);
        }

        /// <summary>
        /// Registers with auto-created default metadata, then applies typeMetadata, if any, as an
        /// override for ownerType, so it is validated and merged like any other override.
        /// </summary>
        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata, ValidateValueCallback validateValueCallback)
        {
            DependencyProperty property = RegisterAttached(name, propertyType, ownerType, null, validateValueCallback);
            if (typeMetadata != null)
            {
                property.OverrideMetadata(ownerType, typeMetadata);
            }
            return property;
        }

        public static DependencyProperty RegisterAttached(string name, Type propertyType, Type ownerType)
        {
            return RegisterAttached(name, propertyType, ownerType, null, null);
        }

        public static DependencyProperty RegisterAttached(string name, Type propertyType, Type ownerType, PropertyMetadata defaultMetadata)
        {
            return RegisterAttached(name, propertyType, ownerType, defaultMetadata, null);
        }

        /// <summary>
        /// Rejects null arguments and a name already taken for ownerType, then builds and seals
        /// default metadata. The key is written only after construction succeeds.
        /// </summary>
        public static DependencyProperty RegisterAttached(string name, Type propertyType, Type ownerType, PropertyMetadata defaultMetadata, ValidateValueCallback validateValueCallback)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            if (ownerType == null)
            {
                throw new ArgumentNullException("ownerType");
            }
            if (propertyType == null)
            {
                throw new ArgumentNullException("propertyType");
            }
            FromNameKey key = new FromNameKey(name, ownerType);
            lock (Synchronized)
            {
                if (PropertyFromName.Contains(key))
                {
                    throw new ArgumentException(SR.Get(SRID.PropertyAlreadyRegistered, new object[] { name, ownerType.Name }));
                }
            }
            if (defaultMetadata == null)
            {
                // Without metadata, the default is null for reference types and the zero value for
                // value types. For example, int gives 0.
                object defaultValue = null;
                if (propertyType.IsValueType)
                {
                    defaultValue = Activator.CreateInstance(propertyType);
                }
                defaultMetadata = new PropertyMetadata(defaultValue);
            }
            // Only the type is checked here. Unlike OverrideMetadata, the ValidateValueCallback is
            // not run on the default.
            if (!IsValidType(defaultMetadata.DefaultValue, propertyType))
            {
                throw new ArgumentException(SR.Get(SRID.DefaultValuePropertyTypeMismatch));
            }
            DependencyProperty property = new DependencyProperty(name, propertyType, ownerType, defaultMetadata, validateValueCallback);
            // Default-metadata invalidation callbacks are added to the root DependencyObject
            // type's chain.
            if (defaultMetadata.PropertyInvalidatedCallback != null)
            {
                DependencyObject.DType.InvalidationCallbacks = (PropertyInvalidatedCallback) Delegate.Combine(DependencyObject.DType.InvalidationCallbacks, defaultMetadata.PropertyInvalidatedCallback);
            }
            // A null targetType marks this as the default metadata being sealed.
            defaultMetadata.Seal(property, null);
            lock (Synchronized)
            {
                PropertyFromName[key] = property;
            }
            return property;
        }

        public string Name
        {
            get
            {
                return this._name;
            }
        }

        public Type PropertyType
        {
            get
            {
                return this._propertyType;
            }
        }

        public Type OwnerType
        {
            get
            {
                return this._ownerType;
            }
        }

        public PropertyMetadata DefaultMetadata
        {
            get
            {
                return this._defaultMetadata;
            }
        }

        public ValidateValueCallback ValidateValueCallback
        {
            get
            {
                return this._validateValueCallback;
            }
        }

        public int GlobalIndex
        {
            get
            {
                return this._globalIndex;
            }
        }

        public bool IsValidType(object value)
        {
            return IsValidType(value, this.PropertyType);
        }

        /// <summary>
        /// Passes only if the value fits PropertyType and, when a ValidateValueCallback exists,
        /// that callback returns true.
        /// </summary>
        public bool IsValidValue(object value)
        {
            if (!IsValidType(value, this.PropertyType))
            {
                return false;
            }
            return ((this.ValidateValueCallback == null) || this.ValidateValueCallback(value));
        }

        /// <summary>
        /// Tries ownerType and then each base type in turn, returning the first registration found,
        /// or null if none exists up to the root. Example: a name registered on Base and looked up
        /// from Derived misses on Derived, then hits on Base.
        /// </summary>
        public static DependencyProperty FromName(string name, Type ownerType)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            if (ownerType == null)
            {
                throw new ArgumentNullException("ownerType");
            }
            DependencyProperty property = null;
            while ((property == null) && (ownerType != null))
            {
                // Runs the type's static constructor, if not run already, so properties it
                // registers are in the table before the lookup.
                RuntimeHelpers.RunClassConstructor(ownerType.TypeHandle);
                FromNameKey key = new FromNameKey(name, ownerType);
                lock (Synchronized)
                {
                    property = (DependencyProperty) PropertyFromName[key];
                }
                ownerType = ownerType.BaseType;
            }
            return property;
        }

        /// <summary>
        /// Null is accepted only for a non-value type. Any other value must be an instance of
        /// propertyType, so derived classes and interface implementers pass.
        /// </summary>
        internal static bool IsValidType(object value, Type propertyType)
        {
            if (value == null)
            {
                if (propertyType.IsValueType)
                {
                    return false;
                }
            }
            else if (!propertyType.IsInstanceOfType(value))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Hashtable key pairing a name with an owner type. The hash is computed once as the XOR of
        /// both hash codes.
        /// </summary>
        private class FromNameKey
        {
            private string _name;
            private Type _ownerType;
            private int _hashCode;

            public FromNameKey(string name, Type ownerType)
            {
                this._name = name;
                this._ownerType = ownerType;
                this._hashCode = this._name.GetHashCode() ^ this._ownerType.GetHashCode();
            }

            public override int GetHashCode()
            {
                return this._hashCode;
            }

            public override bool Equals(object o)
            {
                DependencyProperty.FromNameKey key = (DependencyProperty.FromNameKey) o;
                // Names compare by string value, and owner types compare by reference identity.
                return (this._name.Equals(key._name) && ((object) this._ownerType == (object) key._ownerType));
            }
        }
    }
}
