/*
 * The version header of a compound-file feature: its identifier and the reader, updater and
 * writer versions. It is stored as the identifier (an Int32 byte length, UTF-16 characters and
 * padding to four bytes) followed by the major and minor Int16 of the reader, updater and writer
 * versions. Code at a given version may read the data when that version is at least the reader
 * version, and update it when it is at least the updater version.
 */
namespace System.IO.CompoundFile
{
    using System;
    using System.IO;
    using System.Text;
    using MS.Internal.CompoundFile;

    public class FormatVersion
    {
        private string _featureIdentifier;
        private VersionTuple _reader;
        private VersionTuple _updater;
        private VersionTuple _writer;

        public FormatVersion(string featureId, VersionTuple version)
            : this(featureId, version, version, version)
        {
        }

        public FormatVersion(string featureId, VersionTuple writerVersion, VersionTuple readerVersion, VersionTuple updaterVersion)
        {
            ContainerUtilities.CheckAgainstNull(featureId, "featureId");
            _featureIdentifier = featureId;
            _writer = writerVersion;
            _reader = readerVersion;
            _updater = updaterVersion;
        }

        public string FeatureIdentifier
        {
            get { return _featureIdentifier; }
        }

        public VersionTuple ReaderVersion
        {
            get { return _reader; }
            set { _reader = value; }
        }

        public VersionTuple UpdaterVersion
        {
            get { return _updater; }
            set { _updater = value; }
        }

        public VersionTuple WriterVersion
        {
            get { return _writer; }
            set { _writer = value; }
        }

        public bool IsReadableBy(VersionTuple version)
        {
            return version >= _reader;
        }

        public bool IsUpdatableBy(VersionTuple version)
        {
            return version >= _updater;
        }

        public static FormatVersion Read(Stream stream)
        {
            int bytesRead;
            return Read(stream, out bytesRead);
        }

        public static FormatVersion Read(Stream stream, out int bytesRead)
        {
            BinaryReader reader = new BinaryReader(stream, Encoding.Unicode);
            string featureId = ContainerUtilities.ReadByteLengthPrefixedDWordPaddedUnicodeString(reader, out bytesRead);
            VersionTuple readerVersion = new VersionTuple(reader.ReadInt16(), reader.ReadInt16());
            VersionTuple updaterVersion = new VersionTuple(reader.ReadInt16(), reader.ReadInt16());
            VersionTuple writerVersion = new VersionTuple(reader.ReadInt16(), reader.ReadInt16());
            bytesRead += 3 * ContainerUtilities.Int32Size;
            return new FormatVersion(featureId, writerVersion, readerVersion, updaterVersion);
        }

        // Returns the number of bytes written.
        public int Write(Stream stream)
        {
            BinaryWriter writer = new BinaryWriter(stream, Encoding.Unicode);
            int bytesWritten = ContainerUtilities.WriteByteLengthPrefixedDWordPaddedUnicodeString(writer, _featureIdentifier);
            foreach (VersionTuple version in new VersionTuple[] { _reader, _updater, _writer })
            {
                writer.Write(version.Major);
                writer.Write(version.Minor);
            }
            writer.Flush();
            return bytesWritten + 3 * ContainerUtilities.Int32Size;
        }
    }
}
