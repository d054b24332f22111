/*
 * Names an element of a compound file by its full, backslash-separated name: a stream, a storage,
 * or a part of a stream (CompoundFileByteRangeReference, CompoundFileIndexReference). Save writes
 * a reference as an Int32 kind, the full name as a length-prefixed padded Unicode string, then
 * what the kind's own Save writes; Load and LoadSingleReference read that back. Names compare
 * without regard to case.
 */
namespace System.IO.CompoundFile
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Text;
    using System.Windows;
    using MS.Internal.CompoundFile;

    public abstract class CompoundFileReference
    {
        private string _fullName;

        internal CompoundFileReference(string fullName)
        {
            ContainerUtilities.CheckAgainstNull(fullName, "fullName");
            _fullName = fullName;
        }

        public string FullName
        {
            get { return _fullName; }
        }

        // A stream over the data the reference names, for reading.
        public abstract Stream ResolveReference(StorageRoot container);

        public abstract bool Exists(StorageRoot root);

        public override bool Equals(object o)
        {
            return o != null && o.GetType() == GetType()
                && String.Compare(_fullName, ((CompoundFileReference)o)._fullName, true, CultureInfo.InvariantCulture) == 0;
        }

        public override int GetHashCode()
        {
            return _fullName.ToUpperInvariant().GetHashCode();
        }

        // Writes the reference to the stream and returns the byte count; a null stream only counts.
        public static int Save(CompoundFileReference reference, Stream stream)
        {
            ContainerUtilities.CheckAgainstNull(reference, "reference");
            BinaryWriter writer = stream == null ? null : new BinaryWriter(stream, Encoding.Unicode);
            int kind = reference is CompoundFileByteRangeReference ? ByteRangeKind
                : reference is CompoundFileIndexReference ? IndexKind
                : reference is CompoundFileStreamReference ? StreamKind : StorageKind;
            if (writer != null)
            {
                writer.Write(kind);
            }
            int bytes = ContainerUtilities.Int32Size + ContainerUtilities.WriteByteLengthPrefixedDWordPaddedUnicodeString(writer, reference.FullName);
            if (kind == ByteRangeKind)
            {
                bytes += ((CompoundFileByteRangeReference)reference).Save(writer);
            }
            else if (kind == IndexKind)
            {
                bytes += ((CompoundFileIndexReference)reference).Save(writer);
            }
            if (writer != null)
            {
                writer.Flush();
            }
            return bytes;
        }

        // Reads one saved reference into a collection of its own.
        public static CompoundFileReferenceCollection Load(Stream stream, out int bytesRead)
        {
            return new CompoundFileReferenceCollection(new CompoundFileReference[] { LoadSingleReference(stream, out bytesRead) });
        }

        public static CompoundFileReference LoadSingleReference(Stream stream, out int bytesRead)
        {
            ContainerUtilities.CheckAgainstNull(stream, "stream");
            BinaryReader reader = new BinaryReader(stream, Encoding.Unicode);
            int kind = reader.ReadInt32();
            string fullName = ContainerUtilities.ReadByteLengthPrefixedDWordPaddedUnicodeString(reader, out bytesRead);
            bytesRead += ContainerUtilities.Int32Size;
            int partBytes = 0;
            CompoundFileReference reference;
            switch (kind)
            {
                case StorageKind:
                    reference = new CompoundFileStorageReference(fullName);
                    break;
                case StreamKind:
                    reference = new CompoundFileStreamReference(fullName);
                    break;
                case ByteRangeKind:
                    reference = CompoundFileByteRangeReference.Load(fullName, reader, out partBytes);
                    break;
                case IndexKind:
                    reference = CompoundFileIndexReference.Load(fullName, reader, out partBytes);
                    break;
                default:
                    throw new SerializationException(SR.Get(SRID.UnknownSubComponentRangeType));
            }
            bytesRead += partBytes;
            return reference;
        }

        private const int StorageKind = 1;
        private const int StreamKind = 2;
        private const int ByteRangeKind = 3;
        private const int IndexKind = 4;
    }

    public class CompoundFileStreamReference : CompoundFileReference
    {
        public CompoundFileStreamReference(StreamInfo streamInfo)
            : base(streamInfo == null ? null : streamInfo.FullName)
        {
        }

        public CompoundFileStreamReference(string fullName)
            : base(fullName)
        {
        }

        // An empty storage name names a stream of the root.
        public CompoundFileStreamReference(string storageName, string streamName)
            : base(String.IsNullOrEmpty(storageName) ? streamName : storageName + "\\" + streamName)
        {
        }

        // The whole stream, opened for reading.
        public override Stream ResolveReference(StorageRoot container)
        {
            ContainerUtilities.CheckAgainstNull(container, "container");
            return new StreamInfo(container, FullName).Open(FileMode.Open, FileAccess.Read);
        }

        public override bool Exists(StorageRoot root)
        {
            ContainerUtilities.CheckAgainstNull(root, "root");
            return new StreamInfo(root, FullName).Exists;
        }
    }

    public class CompoundFileStorageReference : CompoundFileReference
    {
        public CompoundFileStorageReference(StorageInfo storageInfo)
            : base(storageInfo == null ? null : storageInfo.FullName)
        {
        }

        public CompoundFileStorageReference(string fullName)
            : base(fullName)
        {
        }

        // A storage holds no data of its own, so there is no stream to give.
        public override Stream ResolveReference(StorageRoot container)
        {
            return null;
        }

        public override bool Exists(StorageRoot root)
        {
            ContainerUtilities.CheckAgainstNull(root, "root");
            return new StorageInfo(root, FullName).Exists;
        }
    }
}
