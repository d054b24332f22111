/*
 * The metadata of a storage element, kept in the element's property storage. The metadata of the
 * streams of one storage is kept in a hidden child storage, one property set stream per stream,
 * named as the stream is stored.
 */
namespace System.IO.CompoundFile
{
    using System;
    using System.IO;
    using System.Windows;
    using MS.Internal.CompoundFile;

    internal class CompoundFileMetadataStorageManager
    {
        private StorageInfo _storage;

        internal CompoundFileMetadataStorageManager(StorageInfo storage)
        {
            _storage = storage;
        }

        // The stream's metadata; the property set is made when first asked for in a writable root.
        internal CompoundFileMetadataDictionary GetDictionary(StreamInfoCore streamCore)
        {
            bool readOnly = _storage.Root.OpenAccess == FileAccess.Read;
            if (streamCore.ssips == null)
            {
                StreamInfo setStream = new StreamInfo(new StorageInfo(_storage, _metadataStorageName), streamCore.streamNameInternal);
                Guid formatId = Guid.Empty;
                if (setStream.Exists)
                {
                    Native.StgOpenPropStg(setStream.core.securitySuppressedIStream, ref formatId, 0, 0, out streamCore.ssips);
                }
                else if (!readOnly)
                {
                    setStream.Create().Close();
                    Native.StgCreatePropStg(setStream.core.securitySuppressedIStream, ref formatId, ref formatId, 0, 0, out streamCore.ssips);
                }
            }
            return new CompoundFileMetadataDictionary(streamCore.ssips, readOnly);
        }

        // Drops the metadata of a deleted stream, so a stream made again under its name has none.
        internal static void DeleteDictionary(StorageInfo storage, StreamInfoCore streamCore)
        {
            new StreamInfo(new StorageInfo(storage, _metadataStorageName), streamCore.streamNameInternal).Delete();
            streamCore.ssips = null;
        }

        private const string _metadataStorageName = "\x0005" + "Metadata";
    }

    /// <summary>Named string values of a stream, kept in its property storage.</summary>
    public class CompoundFileMetadataDictionary
    {
        private Native.SecuritySuppressedIPropertyStorage _propertyStorage;
        private bool _readOnly;

        internal CompoundFileMetadataDictionary(Native.SecuritySuppressedIPropertyStorage propertyStorage, bool readOnly)
        {
            _propertyStorage = propertyStorage;
            _readOnly = readOnly;
        }

        public bool IsReadOnly
        {
            get { return _readOnly; }
        }

        public bool Contains(CompoundFileMetadataKey key)
        {
            return this[key] != null;
        }

        // A value that is not set reads null.
        public string this[CompoundFileMetadataKey key]
        {
            get
            {
                ContainerUtilities.CheckAgainstNull(key, "key");
                string[] values = new string[1];
                if (_propertyStorage != null)
                {
                    _propertyStorage.ReadMultiple(1, new string[] { key.propertyName }, values);
                }
                return values[0];
            }
            set
            {
                ContainerUtilities.CheckAgainstNull(key, "key");
                ContainerUtilities.CheckAgainstNull(value, "value");
                if (_readOnly)
                {
                    throw new InvalidOperationException(SR.Get(SRID.CFM_ReadOnlyContainer));
                }
                _propertyStorage.WriteMultiple(1, new string[] { key.propertyName }, new string[] { value }, 0);
            }
        }

        // Writes the values to the compound file.
        public void Flush()
        {
            if (!_readOnly)
            {
                _propertyStorage.Commit(0);
            }
        }
    }

    /// <summary>The name of a metadata value within a namespace.</summary>
    public class CompoundFileMetadataKey
    {
        internal string propertyName;

        public CompoundFileMetadataKey(string name, string nameSpace)
        {
            ContainerUtilities.CheckAgainstNull(name, "name");
            ContainerUtilities.CheckAgainstNull(nameSpace, "nameSpace");
            propertyName = nameSpace + ":" + name;
        }
    }
}
