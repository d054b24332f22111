/*
 * Stands for one DependencyObject-derived system type. Each type gets one instance, made on first
 * request by FromSystemType, with a sequential ID that indexes the per-type metadata lists of
 * DependencyProperty. BaseType is the instance of the system type's base, and null for
 * DependencyObject itself.
 */
using MS.Utility;
namespace System.Windows
{
    using System;
    using System.Collections;

    public class DependencyObjectType
    {
        private static Hashtable _fromSystemType = new Hashtable();
        private static DependencyObjectTypeList _types = new DependencyObjectTypeList(16);
        private static object _lock = new object();

        private Type _systemType;
        private DependencyObjectType _baseType;
        private int _id;

        /// <summary>
        /// The invalidation callbacks of the properties whose metadata names this type.
        /// </summary>
        public PropertyInvalidatedCallback InvalidationCallbacks;

        /// <summary>
        /// The properties whose local values this type keeps outside the local store.
        /// </summary>
        internal DependencyPropertyList ExternalLocalStorageProperties;

        private DependencyObjectType()
        {
        }

        public static DependencyObjectType FromSystemType(Type systemType)
        {
            if (systemType == null)
            {
                throw new ArgumentNullException("systemType");
            }
            if (!typeof(DependencyObject).IsAssignableFrom(systemType))
            {
                throw new ArgumentException(SR.Get(SRID.TypeMustBeDependencyObjectDerived, new object[] { systemType.Name }));
            }
            lock (_lock)
            {
                DependencyObjectType dType = (DependencyObjectType) _fromSystemType[systemType];
                if (dType == null)
                {
                    dType = new DependencyObjectType();
                    dType._systemType = systemType;
                    if (systemType != typeof(DependencyObject))
                    {
                        dType._baseType = FromSystemType(systemType.BaseType);
                    }
                    dType._id = _types.Count;
                    _types.Add(dType);
                    _fromSystemType[systemType] = dType;
                }
                return dType;
            }
        }

        public int ID
        {
            get { return _id; }
        }

        public Type SystemType
        {
            get { return _systemType; }
        }

        public DependencyObjectType BaseType
        {
            get { return _baseType; }
        }
    }
}
