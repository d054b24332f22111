/*
 * The data spaces of a compound file. A transform is defined under a label from its identifier, a
 * data space under a label from a stack of transform labels, and a stream is made in a data space;
 * opening the stream then wraps it in the data space's transforms, the first label of the stack
 * being the one the caller reads and writes through. The definitions and each stream's data space
 * are kept in a hidden storage of the root, together with each transform's instance data.
 */
namespace System.IO.CompoundFile
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Windows;
    using MS.Internal.CompoundFile;

    public class DataSpaceManager
    {
        private StorageInfo _store;
        private StreamInfo _definitions;
        private Hashtable _transformTypes = new Hashtable();  // transform label -> identifier
        private Hashtable _dataSpaces = new Hashtable();      // data space label -> transform labels
        private Hashtable _streamDataSpaces = new Hashtable(); // stream full name -> data space label
        private Hashtable _transforms = new Hashtable();      // transform label -> IDataTransform

        internal DataSpaceManager(StorageRoot root)
        {
            _store = new StorageInfo(root, "\x0006" + "DataSpaces");
            _definitions = new StreamInfo(_store, "\x0006" + "Definitions");
        }

        public static string CompressionTransformIdentifier
        {
            get { return "System.IO.CompoundFile.CompressionTransform"; }
        }

        public static string RightsManagementEncryptionTransformIdentifier
        {
            get { return "System.IO.CompoundFile.RightsManagementEncryptionTransform"; }
        }

        public void DefineTransform(string transformClassName, string newTransformLabel)
        {
            CheckUnused(_transformTypes, newTransformLabel);
            if (transformClassName != CompressionTransformIdentifier && transformClassName != RightsManagementEncryptionTransformIdentifier)
            {
                throw new ArgumentException(SR.Get(SRID.UnknownTransform, new object[] { transformClassName }), "transformClassName");
            }
            _transformTypes[newTransformLabel] = transformClassName;
            Save();
        }

        // The first label of the stack is the transform nearest the caller's data.
        public void DefineDataSpace(string[] transformStack, string newDataSpaceLabel)
        {
            ContainerUtilities.CheckAgainstNull(transformStack, "transformStack");
            CheckUnused(_dataSpaces, newDataSpaceLabel);
            foreach (string transformLabel in transformStack)
            {
                CheckDefined(_transformTypes, transformLabel);
            }
            _dataSpaces[newDataSpaceLabel] = transformStack.Clone();
            Save();
        }

        // The transform defined under the label, made once per manager from its environment.
        public IDataTransform GetTransformFromName(string transformLabel)
        {
            CheckDefined(_transformTypes, transformLabel);
            IDataTransform transform = (IDataTransform)_transforms[transformLabel];
            if (transform == null)
            {
                TransformEnvironment environment = new TransformEnvironment(new StorageInfo(_store, transformLabel));
                if ((string)_transformTypes[transformLabel] == CompressionTransformIdentifier)
                {
                    transform = new CompressionTransform(environment);
                }
                else
                {
                    transform = new RightsManagementEncryptionTransform(environment);
                }
                _transforms[transformLabel] = transform;
            }
            return transform;
        }

        // The label of the data space a stream was made in, or null.
        internal string DataSpaceOf(string streamName)
        {
            return (string)_streamDataSpaces[streamName];
        }

        // Records the stream's data space; null takes it out of any.
        internal void SetDataSpace(string streamName, string dataSpaceLabel)
        {
            if (dataSpaceLabel != null)
            {
                CheckDefined(_dataSpaces, dataSpaceLabel);
            }
            if (dataSpaceLabel != DataSpaceOf(streamName))
            {
                if (dataSpaceLabel == null)
                {
                    _streamDataSpaces.Remove(streamName);
                }
                else
                {
                    _streamDataSpaces[streamName] = dataSpaceLabel;
                }
                Save();
            }
        }

        // Takes every stream inside the storage out of its data space, with one save.
        internal void RemoveDataSpacesUnder(string storageName)
        {
            ArrayList inside = new ArrayList();
            foreach (string streamName in _streamDataSpaces.Keys)
            {
                if (streamName.StartsWith(storageName + "\\", StringComparison.Ordinal))
                {
                    inside.Add(streamName);
                }
            }
            foreach (string streamName in inside)
            {
                _streamDataSpaces.Remove(streamName);
            }
            if (inside.Count > 0)
            {
                Save();
            }
        }

        // Wraps the stored stream in the transforms of the data space; each must be ready.
        internal Stream GetTransformedStream(Stream storedStream, string dataSpaceLabel)
        {
            string[] transformStack = (string[])_dataSpaces[dataSpaceLabel];
            IDictionary transformContext = new Hashtable();
            for (int i = transformStack.Length - 1; i >= 0; i--)
            {
                IDataTransform transform = GetTransformFromName(transformStack[i]);
                if (!transform.IsReady)
                {
                    throw new InvalidOperationException(SR.Get(SRID.TransformNotReady));
                }
                storedStream = transform.GetTransformedStream(storedStream, transformContext);
            }
            return storedStream;
        }

        internal void Load()
        {
            if (!_definitions.Exists)
            {
                return;
            }
            using (BinaryReader reader = new BinaryReader(_definitions.Open(FileMode.Open, FileAccess.Read)))
            {
                for (int count = reader.ReadInt32(); count > 0; count--)
                {
                    string label = reader.ReadString();
                    _transformTypes[label] = reader.ReadString();
                }
                for (int count = reader.ReadInt32(); count > 0; count--)
                {
                    string label = reader.ReadString();
                    string[] transformStack = new string[reader.ReadInt32()];
                    for (int i = 0; i < transformStack.Length; i++)
                    {
                        transformStack[i] = reader.ReadString();
                    }
                    _dataSpaces[label] = transformStack;
                }
                for (int count = reader.ReadInt32(); count > 0; count--)
                {
                    string streamName = reader.ReadString();
                    _streamDataSpaces[streamName] = reader.ReadString();
                }
            }
        }

        private void Save()
        {
            using (BinaryWriter writer = new BinaryWriter(_definitions.Create()))
            {
                writer.Write(_transformTypes.Count);
                foreach (DictionaryEntry entry in _transformTypes)
                {
                    writer.Write((string)entry.Key);
                    writer.Write((string)entry.Value);
                }
                writer.Write(_dataSpaces.Count);
                foreach (DictionaryEntry entry in _dataSpaces)
                {
                    writer.Write((string)entry.Key);
                    writer.Write(((string[])entry.Value).Length);
                    foreach (string transformLabel in (string[])entry.Value)
                    {
                        writer.Write(transformLabel);
                    }
                }
                writer.Write(_streamDataSpaces.Count);
                foreach (DictionaryEntry entry in _streamDataSpaces)
                {
                    writer.Write((string)entry.Key);
                    writer.Write((string)entry.Value);
                }
            }
        }

        private static void CheckUnused(Hashtable labels, string label)
        {
            ContainerUtilities.CheckAgainstNull(label, "label");
            if (labels.ContainsKey(label))
            {
                throw new ArgumentException(SR.Get(SRID.LabelInUse, new object[] { label }));
            }
        }

        private static void CheckDefined(Hashtable labels, string label)
        {
            ContainerUtilities.CheckAgainstNull(label, "label");
            if (!labels.ContainsKey(label))
            {
                throw new ArgumentException(SR.Get(SRID.LabelUndefined, new object[] { label }));
            }
        }
    }

    /// <summary>Where a transform keeps its instance data: a storage of its own and its primary stream.</summary>
    public class TransformEnvironment
    {
        private StorageInfo _instanceDataStorage;

        internal TransformEnvironment(StorageInfo instanceDataStorage)
        {
            _instanceDataStorage = instanceDataStorage;
        }

        // Empty until the transform first writes it.
        public Stream GetPrimaryInstanceData()
        {
            return new StreamInfo(_instanceDataStorage, "\x0006" + "Primary").Open(FileMode.OpenOrCreate);
        }

        public StorageInfo GetInstanceDataStorage()
        {
            return _instanceDataStorage;
        }
    }

    public enum TransformIdentifierTypes
    {
        PredefinedTransformName,
    }

    /// <summary>A transform that a data space applies to the data of its streams.</summary>
    public interface IDataTransform
    {
        object TransformIdentifier { get; }

        TransformIdentifierTypes TransformIdentifierType { get; }

        bool IsReady { get; }

        bool FixedSettings { get; }

        Stream GetTransformedStream(Stream encodedDataStream, IDictionary transformContext);
    }
}
