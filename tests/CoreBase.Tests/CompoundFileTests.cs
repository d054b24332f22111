/*
 * Runs xUnit tests over the compound-file storage layer. Most tests write parts through
 * StorageRoot, StreamInfo and StorageInfo, close the root, then reopen it read-only or read-write
 * to check what was persisted: streams, storages, MIME types, metadata, stream lists, compression
 * transforms, references, renditions and signatures. Each test instance gets its own temporary
 * path from a new Guid, and Dispose deletes that file afterwards, so tests share no file on disk.
 * Small helpers write and read text and list a storage's children. DefineCompressedSpace sets up
 * the compressed data space that several tests reuse. The signing test puts a self-signed
 * certificate in the current user's stores and takes it out again as its last step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO.CompoundFile;
using MS.Internal.CompoundFile;
using Xunit;

namespace CoreBase.Tests
{
    /// <summary>
    /// xUnit builds a new instance of this class for every test and disposes it afterwards, so
    /// _path and the cleanup in Dispose apply to one test at a time.
    /// </summary>
    public class CompoundFileTests : IDisposable
    {
        /// <summary>
        /// A fresh Guid keeps the path unique, and no file exists there until a test opens a root
        /// with a create mode. Tests that work only on MemoryStream instances never create it.
        /// </summary>
        readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cfb");

        public void Dispose()
        {
            // File.Delete does not throw when the file is absent, so disposing after a test that
            // never touched _path still succeeds.
            File.Delete(_path);
        }

        /// <summary>
        /// Create returns a writable stream, and StreamWriter writes UTF-8 with no byte-order mark
        /// by default. Disposing the writer flushes it and closes that stream, which the reopen
        /// checks rely on.
        /// </summary>
        static void Write(StreamInfo stream, string text)
        {
            using (StreamWriter writer = new StreamWriter(stream.Create()))
            {
                writer.Write(text);
            }
        }

        /// <summary>
        /// FileMode.Open asks for an existing stream. ListAndDelete expects Open on a missing
        /// stream to throw FileNotFoundException.
        /// </summary>
        static string Read(StreamInfo stream)
        {
            using (StreamReader reader = new StreamReader(stream.Open(FileMode.Open)))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Lists only the direct children. Each child is treated as either a StreamInfo or a
        /// StorageInfo, and storages get a trailing backslash so they are told apart from streams.
        /// Sorting makes the comparisons independent of enumeration order.
        /// </summary>
        static List<string> Names(StorageInfo storage)
        {
            List<string> names = new List<string>();
            foreach (object child in storage)
            {
                names.Add(child is StreamInfo ? ((StreamInfo)child).Name : ((StorageInfo)child).Name + "\\");
            }
            names.Sort();
            return names;
        }

        [Fact]
        public void WrittenStreamsAndStoragesSurviveReopen()
        {
            StorageRoot root = StorageRoot.Open(_path, FileMode.Create, FileAccess.ReadWrite);
            // The backslash path creates the storages A and A\B as well as the stream. After
            // reopening, A is listed as a storage.
            Write(new StreamInfo(root, "A\\B\\data"), "nested");
            // Forty characters is longer than a compound-file directory entry name can hold, and
            // the test edits the name map table stream after writing this name.
            string longName = new string('n', 40);
            Write(new StreamInfo(root, longName), "long");
            root.Close();

            root = StorageRoot.Open(_path, FileMode.Open, FileAccess.ReadWrite);
            // A StreamInfo built from storage A and the relative path B\data names the same stream
            // as the full path, so FullName joins the parent's path with it.
            StreamInfo nested = new StreamInfo(new StorageInfo(root, "A"), "B\\data");
            Assert.Equal("A\\B\\data", nested.FullName);
            Assert.Equal("nested", Read(nested));
            // The length is 6 because "nested" is six one-byte UTF-8 characters and no byte-order
            // mark is written.
            Assert.Equal(6, nested.Length);
            // The root lists only storage A and the long-named stream. The name-table stream,
            // whose name starts with a control character, is expected to stay out of the
            // enumeration.
            Assert.Equal(new List<string> { "A\\", longName }, Names(root));
            Assert.Equal("long", Read(new StreamInfo(root, longName)));
            using (Stream table = new StreamInfo(root, "\x0006NameMapTable").Open(FileMode.Open))
            {
                // FormatVersion.Read reads the version header at the start of the table stream.
                FormatVersion version = FormatVersion.Read(table);
                // Setting UpdaterVersion to 9.0 marks the table as one that this code may not
                // update.
                version.UpdaterVersion = new VersionTuple(9, 0);
                // The position is reset to 0 so that Write overwrites the header it has just read
                // rather than appending a second one.
                table.Position = 0;
                version.Write(table);
            }
            root.Close();

            // A name table that this code may not update is refused before it is truncated.
            root = StorageRoot.Open(_path, FileMode.Open, FileAccess.ReadWrite);
            // A second 40-character name needs a new table entry, so the write throws
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => Write(new StreamInfo(root, new string('m', 40)), "more"));
            root.Close();
            // Reopening read-only shows that the refused write left the existing long name and its
            // content readable.
            root = StorageRoot.Open(_path, FileMode.Open, FileAccess.Read);
            Assert.Equal("long", Read(new StreamInfo(root, longName)));
            root.Close();
        }

        [Fact]
        public void ListAndDelete()
        {
            StorageRoot root = StorageRoot.Open(_path, FileMode.Create, FileAccess.ReadWrite);
            StorageInfo docs = new StorageInfo(root, "Docs");
            Write(new StreamInfo(docs, "one"), "1");
            Write(new StreamInfo(docs, "two"), "2");
            Assert.Equal(new List<string> { "one", "two" }, Names(docs));
            new StreamInfo(docs, "one").Delete();
            Assert.False(new StreamInfo(docs, "one").Exists);
            Assert.Equal(new List<string> { "two" }, Names(docs));
            // Delete(false) refuses a storage that still holds a stream and throws IOException.
            // Delete(true) then removes the storage together with the stream "two".
            Assert.Throws<IOException>(() => docs.Delete(false));
            docs.Delete(true);
            Assert.False(docs.Exists);
            Assert.False(new StreamInfo(root, "Docs\\two").Exists);
            // A StreamInfo under a storage that has been deleted fails on Open(FileMode.Open)
            // instead of creating the storage again.
            Assert.Throws<FileNotFoundException>(() => new StreamInfo(docs, "two").Open(FileMode.Open));
            root.Close();
        }

        [Fact]
        public void DeletedStreamComesBackWithoutItsTypeMetadataOrTransform()
        {
            CompoundFileMetadataKey key = new CompoundFileMetadataKey("Author", "Test");
            StorageRoot root = StorageRoot.Open(_path, FileMode.Create, FileAccess.ReadWrite);
            // MakeReady is called before any stream uses the compressed space.
            // CompressedStreamRoundTripAndSeek shows that Create throws before the transform is
            // ready.
            DefineCompressedSpace(root, 1024).MakeReady();
            StreamInfo stream = new StreamInfo(root, "s");
            Write(stream, "x");
            stream.MimeType = "text/plain";
            stream.Metadata()[key] = "Ann";
            // Deleting the stream must also drop its MIME type and metadata. Writing through the
            // same StreamInfo afterwards must give a bare stream with neither.
            stream.Delete();
            Write(stream, "y");
            Assert.Null(stream.MimeType);
            Assert.False(stream.Metadata().Contains(key));

            StreamInfo packed = new StreamInfo(root, "Docs\\z");
            // Create with a data-space label puts Docs\z under the compression transform. Deleting
            // the parent storage must also remove that assignment, so the new stream opened with
            // CreateNew is not a CompressionStream.
            packed.Create("compressed").Close();
            new StorageInfo(root, "Docs").Delete(true);
            using (Stream plain = packed.Open(FileMode.CreateNew))
            {
                Assert.IsNotType<CompressionStream>(plain);
            }
            root.Close();
        }

        [Fact]
        public void RootOnAMemoryStream()
        {
            MemoryStream memory = new MemoryStream();
            // The root here is opened over a writable MemoryStream, which lets it create streams.
            StorageRoot root = StorageRoot.Open(memory);
            StreamInfo stream = new StreamInfo(root, "s");
            using (Stream s = stream.Create())
            {
                s.Write(new byte[] { 1, 2, 3, 4, 5 }, 0, 5);
                // After five bytes are written, seeking to offset 1 and reading two bytes returns
                // the bytes at offsets 1 and 2, which are 2 and 3.
                s.Seek(1, SeekOrigin.Begin);
                byte[] two = new byte[2];
                Assert.Equal(2, s.Read(two, 0, 2));
                Assert.Equal(new byte[] { 2, 3 }, two);
            }
            root.Close();
            // Closing the root writes the compound file into the MemoryStream, so its length is no
            // longer zero.
            Assert.True(memory.Length > 0);

            // A MemoryStream built over an array with writable set to false reports CanWrite as
            // false, and the root opened on it reports FileAccess.Read.
            root = StorageRoot.Open(new MemoryStream(memory.ToArray(), false));
            Assert.Equal(FileAccess.Read, root.OpenAccess);
            Assert.Equal(5, new StreamInfo(root, "s").Length);
            root.Close();
        }

        [Fact]
        public void ReadOnlyRootRefusesWrites()
        {
            StorageRoot root = StorageRoot.Open(_path, FileMode.Create, FileAccess.ReadWrite);
            Write(new StreamInfo(root, "s"), "x");
            root.Close();
            root = StorageRoot.Open(_path, FileMode.Open, FileAccess.Read);
            StreamInfo stream = new StreamInfo(root, "s");
            // On a read-only root, asking for ReadWrite fails at Open with
            // UnauthorizedAccessException. A plain Open returns a stream that reports CanWrite
            // false and throws NotSupportedException when written to.
            Assert.Throws<UnauthorizedAccessException>(() => stream.Open(FileMode.Open, FileAccess.ReadWrite));
            using (Stream s = stream.Open(FileMode.Open))
            {
                Assert.False(s.CanWrite);
                Assert.Throws<NotSupportedException>(() => s.WriteByte(1));
            }
            root.Close();
        }

        [Fact]
        public void RootCreateNewRefusedAndTruncateEmpties()
        {
            StorageRoot root = StorageRoot.Open(_path, FileMode.Create, FileAccess.ReadWrite);
            Write(new StreamInfo(root, "s"), "x");
            root.Close();
            // CreateNew on a path that already exists throws IOException. Truncate keeps the file
            // but leaves a root with no children.
            Assert.Throws<IOException>(() => StorageRoot.Open(_path, FileMode.CreateNew, FileAccess.ReadWrite));
            root = StorageRoot.Open(_path, FileMode.Truncate, FileAccess.ReadWrite);
            Assert.Empty(Names(root));
            root.Close();
        }

        [Fact]
        public void PaddedStringsRoundTrip()
        {
            // As UTF-16, "odd" is 6 bytes, which is not a multiple of four, and "even" is 8 bytes,
            // which is. The two cases cover writing with padding and without it, and both totals
            // must be multiples of four.
            foreach (string text in new[] { "odd", "even" })
            {
                MemoryStream memory = new MemoryStream();
                int written = ContainerUtilities.WriteByteLengthPrefixedDWordPaddedUnicodeString(new BinaryWriter(memory), text);
                Assert.Equal(memory.Length, written);
                Assert.Equal(0, written % 4);
                // With a null writer the method writes nothing and returns the same byte count, so
                // a record's size can be had without a stream.
                Assert.Equal(written, ContainerUtilities.WriteByteLengthPrefixedDWordPaddedUnicodeString(null, text));
                memory.Position = 0;
                int read;
                // The out count covers every byte consumed, padding included, so it equals what
                // the write reported.
                Assert.Equal(text, ContainerUtilities.ReadByteLengthPrefixedDWordPaddedUnicodeString(new BinaryReader(memory), out read));
                Assert.Equal(written, read);
            }
        }

        [Fact]
        public void MimeTypeSetChangedAndRemovedSurvivesReopen()
        {
            // The three passes share one file. The first pass creates it and the later two reopen
            // it. The final null removes the stream's type, so it reads back as null.
            foreach (string type in new[] { "text/plain", "text/xml", null })
            {
                StorageRoot root = StorageRoot.Open(_path, type == "text/plain" ? FileMode.Create : FileMode.Open, FileAccess.ReadWrite);
                StreamInfo stream = new StreamInfo(root, "s");
                // Setting "other" on every pass checks that changing or removing the type of s
                // leaves the type of another stream intact.
                new StreamInfo(root, "other").MimeType = "text/plain";
                stream.MimeType = type;
                root.Close();
                root = StorageRoot.Open(_path, FileMode.Open, FileAccess.Read);
                Assert.Equal(type, new StreamInfo(root, "s").MimeType);
                Assert.Equal("text/plain", new StreamInfo(root, "other").MimeType);
                // Setting a MIME type through a read-only root throws InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => new StreamInfo(root, "s").MimeType = "a/b");
                root.Close();
            }
        }

        [Fact]
        public void FormatVersionRoundTripAndRules()
        {
            // The constructor arguments are the feature name, then the writer (3.0), reader (1.5)
            // and updater (2.0) versions.
            FormatVersion version = new FormatVersion("Feature", new VersionTuple(3, 0), new VersionTuple(1, 5), new VersionTuple(2, 0));
            MemoryStream memory = new MemoryStream();
            // Write returns the number of bytes written. The read count must match it and also
            // equal the whole stream, so nothing trails the record.
            int written = version.Write(memory);
            memory.Position = 0;
            int read;
            FormatVersion back = FormatVersion.Read(memory, out read);
            Assert.Equal(written, read);
            Assert.Equal(memory.Length, read);
            Assert.Equal("Feature", back.FeatureIdentifier);
            Assert.True(back.WriterVersion == new VersionTuple(3, 0) && back.ReaderVersion == new VersionTuple(1, 5) && back.UpdaterVersion == new VersionTuple(2, 0));
            // IsReadableBy is checked against ReaderVersion 1.5: exactly 1.5 passes and 1.4 fails.
            // IsUpdatableBy is checked against UpdaterVersion 2.0: 2.1 passes and 1.9 fails.
            Assert.True(back.IsReadableBy(new VersionTuple(1, 5)));
            Assert.False(back.IsReadableBy(new VersionTuple(1, 4)));
            Assert.True(back.IsUpdatableBy(new VersionTuple(2, 1)));
            Assert.False(back.IsUpdatableBy(new VersionTuple(1, 9)));
        }

        [Fact]
        public void MetadataValueSurvivesReopen()
        {
            CompoundFileMetadataKey key = new CompoundFileMetadataKey("Author", "Test");
            StorageRoot root = StorageRoot.Open(_path, FileMode.Create, FileAccess.ReadWrite);
            Write(new StreamInfo(root, "s"), "x");
            CompoundFileMetadataDictionary metadata = new StreamInfo(root, "s").Metadata();
            metadata[key] = "Ann";
            // Flush writes the dictionary to the file before Close. The Draft case further down
            // shows that a value never flushed is gone after reopening.
            metadata.Flush();
            root.Close();

            root = StorageRoot.Open(_path, FileMode.Open, FileAccess.Read);
            // Whatever holds the metadata does not show up in the root listing, which contains
            // only s.
            Assert.Equal(new List<string> { "s" }, Names(root));
            metadata = new StreamInfo(root, "s").Metadata();
            // A dictionary taken from a read-only root reports IsReadOnly, and assigning to it
            // throws InvalidOperationException.
            Assert.True(metadata.IsReadOnly);
            Assert.Equal("Ann", metadata[key]);
            // Keys compare by both parts, so a key with the same name but a different second value
            // is not found.
            Assert.False(metadata.Contains(new CompoundFileMetadataKey("Author", "Other")));
            Assert.Throws<InvalidOperationException>(() => metadata[key] = "Bob");
            root.Close();

            root = StorageRoot.Open(_path, FileMode.Open, FileAccess.ReadWrite);
            new StreamInfo(root, "Draft").Metadata()[key] = "Unflushed";
            root.Close();
            root = StorageRoot.Open(_path, FileMode.Open, FileAccess.Read);
            // Reading an absent key through the indexer returns null rather than throwing.
            Assert.Null(new StreamInfo(root, "Draft").Metadata()[key]);
            root.Close();
        }

        [Fact]
        public void StreamInfoCollectionSurvivesReopen()
        {
            StorageRoot root = StorageRoot.Open(_path, FileMode.Create, FileAccess.ReadWrite);
            StreamInfo list = new StreamInfo(root, "list");
            // The list stream is written empty so that the collection is backed by a stream that
            // already exists.
            Write(list, "");
            // A collection name made only of whitespace is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => new StreamInfoCollection(" ", list));
            StreamInfoCollection collection = new StreamInfoCollection("Parts", list);
            collection.Add(new StreamInfo(root, "A\\one"));
            collection.Add(new StreamInfo(root, "two"));
            // Adding an object that is not a StreamInfo throws ArrayTypeMismatchException.
            Assert.Throws<ArrayTypeMismatchException>(() => collection.Add("three"));
            // Flush stores the two entries in the list stream so that they can be read back after
            // reopening.
            collection.Flush();
            root.Close();

            root = StorageRoot.Open(_path, FileMode.Open, FileAccess.Read);
            collection = new StreamInfoCollection("Parts", new StreamInfo(root, "list"));
            Assert.True(collection.IsReadOnly);
            Assert.Equal(2, collection.Count);
            // Entries keep their full paths, so the first one comes back as A\one, storage
            // included.
            Assert.Equal("A\\one", collection[0].FullName);
            Assert.Equal("two", collection[1].Name);
            // A collection read through a read-only root reports IsReadOnly, and RemoveAt on it
            // throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => collection.RemoveAt(0));
            root.Close();
        }

        /// <summary>
        /// Registers a compression transform named zip and a data space named compressed that
        /// applies it, then sets the block size. The caller still has to call MakeReady before a
        /// stream can be created in the space. A block size of 0 is passed through unchanged, and
        /// ZeroBlockSizeRefused shows the refusal comes only at stream creation.
        /// </summary>
        static CompressionTransform DefineCompressedSpace(StorageRoot root, int blockSize)
        {
            DataSpaceManager dataSpaces = root.GetDataSpaceManager();
            dataSpaces.DefineTransform(DataSpaceManager.CompressionTransformIdentifier, "zip");
            dataSpaces.DefineDataSpace(new[] { "zip" }, "compressed");
            CompressionTransform transform = (CompressionTransform)dataSpaces.GetTransformFromName("zip");
            transform.BlockSize = blockSize;
            return transform;
        }

        [Fact]
        public void CompressedStreamRoundTripAndSeek()
        {
            // The first 5000 bytes repeat an 18-character phrase, and the last 3000 are
            // pseudo-random from the fixed seed 1. The data is therefore the same on every run,
            // and the stored size should land between 3000 and 6000 of the 8000 bytes.
            byte[] data = new byte[8000];
            for (int i = 0; i < 5000; i++)
            {
                data[i] = (byte)"compressible text "[i % 18];
            }
            new Random(1).NextBytes(new Span<byte>(data, 5000, 3000));
            StorageRoot root = StorageRoot.Open(_path, FileMode.Create, FileAccess.ReadWrite);
            CompressionTransform transform = DefineCompressedSpace(root, 1024);
            // Create before MakeReady throws InvalidOperationException. After MakeReady the block
            // size can no longer change, and an unknown data-space label throws ArgumentException.
            Assert.Throws<InvalidOperationException>(() => new StreamInfo(root, "z").Create("compressed"));
            transform.MakeReady();
            Assert.Throws<InvalidOperationException>(() => transform.BlockSize = 2048);
            Assert.Throws<ArgumentException>(() => new StreamInfo(root, "y").Create("none"));
            using (Stream stream = new StreamInfo(root, "z").Create("compressed"))
            {
                stream.Write(data, 0, data.Length);
            }
            root.Close();

            root = StorageRoot.Open(_path, FileMode.Open, FileAccess.Read);
            StreamInfo info = new StreamInfo(root, "z");
            // The StreamInfo length is the stored, compressed size, while the opened stream
            // reports the full 8000 uncompressed bytes.
            Assert.InRange(info.Length, 3000, 6000);
            // After reopening, the transform reads its block size of 1024 back from the file, and
            // the block size is frozen again.
            transform = (CompressionTransform)root.GetDataSpaceManager().GetTransformFromName("zip");
            Assert.Equal(1024, transform.BlockSize);
            Assert.Throws<InvalidOperationException>(() => transform.BlockSize = 2048);
            using (Stream stream = info.Open(FileMode.Open))
            {
                Assert.Equal(data.Length, stream.Length);
                byte[] back = new byte[data.Length];
                Assert.Equal(data.Length, stream.Read(back, 0, back.Length));
                Assert.Equal(data, back);
                // With 1024-byte blocks, offset 4500 lies in the fifth block, which runs from 4096
                // to 5119. The 1000-byte read ends at 5499 in the sixth block and crosses the
                // boundary between the repeated text and the random bytes at 5000.
                stream.Seek(4500, SeekOrigin.Begin);
                byte[] middle = new byte[1000];
                Assert.Equal(1000, stream.Read(middle, 0, 1000));
                Assert.Equal(new ArraySegment<byte>(data, 4500, 1000).ToArray(), middle);
            }
            root.Close();

            // Writing past a partly filled last block leaves the gap reading as zeros.
            MemoryStream raw = new MemoryStream();
            Stream gapped = new CompressionStream(raw, 1024, 16, 1, false);
            // 1100 bytes fill the first block and 76 bytes of the second. The next write at 3000
            // leaves the 1900 bytes from 1100 to 2999 unwritten, and those bytes must read back as
            // zeros.
            gapped.Write(data, 0, 1100);
            gapped.Position = 3000;
            gapped.Write(data, 0, 10);
            byte[] gap = new byte[3010];
            gapped.Position = 0;
            Assert.Equal(3010, gapped.Read(gap, 0, gap.Length));
            Assert.Equal(new byte[1900], new ArraySegment<byte>(gap, 1100, 1900).ToArray());

            // A block that grows in front of stored data cut short is refused as a corrupt stream.
            raw = new MemoryStream();
            Stream cut = new CompressionStream(raw, 1024, 16, 4, false);
            cut.Write(data, 0, data.Length);
            cut.Close();
            byte[] stored = raw.ToArray();
            raw = new MemoryStream();
            // The copy keeps all but the last 2500 stored bytes of the full 8000-byte stream.
            raw.Write(stored, 0, stored.Length - 2500);
            cut = new CompressionStream(raw, 1024, 16, 4, false);
            // The random bytes from offset 5000 of the data compress worse than the repeated text,
            // so the block they are written into needs more stored room than before.
            cut.Write(data, 5000, 1000);
            // Comparing the message with the resource string makes sure the IOException comes from
            // the corruption check and not from some other failure.
            Assert.Equal(System.Windows.SR.Get(System.Windows.SRID.CorruptStream), Assert.Throws<IOException>(() => cut.Flush()).Message);
        }

        [Fact]
        public void ZeroBlockSizeRefused()
        {
            StorageRoot root = StorageRoot.Open(_path, FileMode.Create, FileAccess.ReadWrite);
            DefineCompressedSpace(root, 0).MakeReady();
            // A block size of zero passes both the setter and MakeReady, and only Create refuses
            // it. The message only starts with the resource text because ArgumentException appends
            // the parameter name to it.
            ArgumentException refusal = Assert.Throws<ArgumentException>(() => new StreamInfo(root, "z").Create("compressed"));
            Assert.Equal("blockSize", refusal.ParamName);
            Assert.StartsWith(System.Windows.SR.Get(System.Windows.SRID.BlockSizeLEQZero), refusal.Message);
            root.Close();
        }

        [Fact]
        public void ProtectedDataSpaceWithoutGrantRefused()
        {
            StorageRoot root = StorageRoot.Open(_path, FileMode.Create, FileAccess.ReadWrite);
            DataSpaceManager dataSpaces = root.GetDataSpaceManager();
            dataSpaces.DefineTransform(DataSpaceManager.RightsManagementEncryptionTransformIdentifier, "rm");
            dataSpaces.DefineDataSpace(new[] { "rm" }, "protected");
            RightsManagementEncryptionTransform transform = (RightsManagementEncryptionTransform)dataSpaces.GetTransformFromName("rm");
            // A use license alone does not make the transform ready. With no committed grant
            // added, IsReady stays false and Create in the protected space throws.
            transform.UseLicense = new System.Security.RightsManagement.UseLicense("license");
            Assert.Throws<ArgumentNullException>(() => transform.AddCommittedGrant(null));
            Assert.False(transform.IsReady);
            Assert.Throws<InvalidOperationException>(() => new StreamInfo(root, "secret").Create("protected"));
            root.Close();
        }

        [Fact]
        public void ReferencesSaveAndLoadBack()
        {
            // The list holds one reference of each kind: a storage, a stream given as a storage
            // and a name, a byte range at offset 5 with length 10, and index 2 of the stream list.
            CompoundFileReference[] references =
            {
                new CompoundFileStorageReference("A\\B"),
                new CompoundFileStreamReference("A", "s"),
                new CompoundFileByteRangeReference("A\\s", 5, 10),
                new CompoundFileIndexReference("list", 2),
            };
            MemoryStream memory = new MemoryStream();
            int written = 0;
            foreach (CompoundFileReference reference in references)
            {
                // Save returns the bytes it wrote. The sum of those counts must equal the stream
                // length, and Save with a null stream must return the same counts without writing.
                written += CompoundFileReference.Save(reference, memory);
            }
            Assert.Equal(memory.Length, written);
            Assert.Equal(written, references.Sum(r => CompoundFileReference.Save(r, null)));
            memory.Position = 0;
            int read;
            // Load is followed by single-record reads from the same position. Its read count must
            // therefore cover only the first record, so that the running total ends equal to
            // written.
            Assert.Equal(references[0], CompoundFileReference.Load(memory, out read)[0]);
            int total = read;
            for (int i = 1; i < references.Length; i++)
            {
                CompoundFileReference back = CompoundFileReference.LoadSingleReference(memory, out read);
                Assert.Equal(references[i], back);
                // Equal references must also come back as the same subclass, which checks the type
                // tag saved with each record.
                Assert.Equal(references[i].GetType(), back.GetType());
                total += read;
            }
            Assert.Equal(written, total);
            // Equality ignores case and does not depend on how the path was given: a\S as one path
            // equals storage A with name s.
            Assert.Equal(new CompoundFileStreamReference("a\\S"), references[1]);
        }

        [Fact]
        public void ReferencesResolveToTheirPart()
        {
            StorageRoot root = StorageRoot.Open(_path, FileMode.Create, FileAccess.ReadWrite);
            Write(new StreamInfo(root, "A\\s"), "0123456789ABCDEF");
            // BinaryWriter writes these values little-endian with mixed widths, 19 bytes in all.
            // Index 1 is expected to resolve to the final five bytes, and index 2 is expected not
            // to exist.
            using (Stream stream = new StreamInfo(root, "list").Create())
            {
                BinaryWriter writer = new BinaryWriter(stream);
                writer.Write(8);
                writer.Write(2);
                writer.Write(6);
                writer.Write((short)7);
                writer.Write(5);
                writer.Write((byte)9);
            }
            // On the 16-byte text "0123456789ABCDEF", offset 5 with length 5 yields "56789". The
            // resolved stream cannot seek.
            CompoundFileByteRangeReference range = new CompoundFileByteRangeReference("A\\s", 5, 5);
            using (StreamReader reader = new StreamReader(range.ResolveReference(root)))
            {
                Assert.Equal("56789", reader.ReadToEnd());
            }
            Assert.Throws<NotSupportedException>(() => range.ResolveReference(root).Seek(0, SeekOrigin.Begin));
            Assert.True(range.Exists(root));
            // Offset 12 with length 5 would end at 17, past the 16-byte stream, so this range does
            // not exist. A range inside a missing stream does not exist either.
            Assert.False(new CompoundFileByteRangeReference("A\\s", 12, 5).Exists(root));
            Assert.False(new CompoundFileByteRangeReference("A\\missing", 0, 1).Exists(root));
            Assert.False(new CompoundFileStreamReference("A\\missing").Exists(root));
            Assert.True(new CompoundFileStorageReference("A").Exists(root));
            // Offset 2 with length 3 ends at 5, beyond the 4-byte source, so the constructor
            // throws ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => new SubStreamByteRangeReferenceStream(new MemoryStream(new byte[4]), 2, 3));

            CompoundFileIndexReference index = new CompoundFileIndexReference("list", 1);
            Assert.True(index.Exists(root));
            Assert.False(new CompoundFileIndexReference("list", 2).Exists(root));
            byte[] entry = new byte[10];
            Assert.Equal(5, index.ResolveReference(root).Read(entry, 0, 10));
            Assert.Equal(new byte[] { 5, 0, 0, 0, 9 }, entry.Take(5).ToArray());
            root.Close();
        }

        [Fact]
        public void ReferenceCollectionAddAndRemove()
        {
            CompoundFileReferenceCollection collection = new CompoundFileReferenceCollection();
            collection.Add(new CompoundFileStreamReference("A\\s"));
            // Null is accepted as an element, but a plain string is refused with
            // ArrayTypeMismatchException.
            collection.Add(null);
            Assert.Throws<ArrayTypeMismatchException>(() => collection.Add("A\\s"));
            // Remove matches by reference equality, which ignores case, so a\S removes the A\s
            // entry and leaves only the null.
            collection.Remove(new CompoundFileStreamReference("a\\S"));
            Assert.Single(collection);
            Assert.Null(collection[0]);
            Assert.False(collection.IsSynchronized);
            CompoundFileReferenceCollection readOnly = new CompoundFileReferenceCollection(new CompoundFileReference[] { new CompoundFileStorageReference("A") }, true);
            // The collection built with true refuses RemoveAt with NotSupportedException. After
            // Invalidate, even Count throws InvalidOperationException.
            Assert.Throws<NotSupportedException>(() => readOnly.RemoveAt(0));
            readOnly.Invalidate();
            Assert.Throws<InvalidOperationException>(() => readOnly.Count);
        }

        [Fact]
        public void CompoundFileUriBuildAndParse()
        {
            Uri file = new Uri("http://host/dir/a.cfb");
            // The built URI uses the container scheme and wraps the file URI. Parsing its string
            // form returns both the stream path and the original file URI.
            CompoundFileUri built = CompoundFileUri.CreateFromStreamPath(file, "Docs\\Second");
            Assert.Equal(CompoundFileUri.UriSchemeContainer, built.Scheme);
            CompoundFileUri parsed = CompoundFileUri.CreateFromAbsoluteUri(new Uri(built.ToString()));
            Assert.Equal("Docs\\Second", parsed.StreamPath);
            Assert.Equal(file, parsed.ContainerReference);
            // A stream name with non-ASCII letters must come back unchanged after going through
            // the URI's string form.
            built = CompoundFileUri.CreateFromStreamPath(file, "Docs\\Größe");
            Assert.Equal("Docs\\Größe", CompoundFileUri.CreateFromAbsoluteUri(new Uri(built.ToString())).StreamPath);
            Assert.Throws<ArgumentException>(() => CompoundFileUri.CreateFromStreamPath(new Uri("a", UriKind.Relative), "s"));
            Assert.Throws<ArgumentException>(() => CompoundFileUri.CreateFromAbsoluteUri(new Uri(CompoundFileUri.UriSchemeContainer + "://x/y")));
        }

        [Fact]
        public void RenditionsWrittenReadBackAndRemoved()
        {
            StorageRoot root = StorageRoot.Open(_path, FileMode.Create, FileAccess.ReadWrite);
            RenditionManager manager = new RenditionManager(root);
            Assert.Empty(manager.Renditions);
            foreach (string id in new[] { "print", "screen" })
            {
                // Each rendition gets an ID, a MIME type, one start stream and one storage
                // reference. Name is left null for print and set for screen.
                RenditionInfo rendition = manager.CreateRendition(id);
                rendition.MimeType = "text/" + id;
                rendition.Name = id == "screen" ? "screen copy" : null;
                rendition.AddStartStream(new StreamInfo(root, "R\\" + id));
                rendition.AddReference(new StorageInfo(root, "Images"));
                // A rendition takes only one start stream, so adding a second throws
                // InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => rendition.AddStartStream(new StreamInfo(root, "other")));
            }
            // A rendition ID that already exists is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => manager.CreateRendition("print"));
            manager.Write(root);
            root.Close();

            root = StorageRoot.Open(_path, FileMode.Open, FileAccess.ReadWrite);
            manager = new RenditionManager(root);
            RenditionInfoCollection renditions = manager.Renditions;
            Assert.Equal(2, renditions.Count);
            // Renditions keep the order they were added in, so screen, created second, is at index
            // 1.
            Assert.Equal("screen", renditions[1].ID);
            Assert.Equal("text/screen", renditions[1].MimeType);
            Assert.Equal("screen copy", renditions[1].Name);
            Assert.Equal("R\\screen", renditions[1].GetStartStreamPath());
            Assert.Contains(new CompoundFileStorageReference("Images"), renditions[1].RenditionCompoundFileReferences.Cast<object>());
            // Removing a rendition invalidates the collection obtained earlier, so its Count
            // throws. Renditions then hands out a fresh collection with one entry.
            manager.RemoveRendition("print", false);
            Assert.Throws<InvalidOperationException>(() => renditions.Count);
            Assert.Single(manager.Renditions);
            manager.Write(root);
            Assert.Single(new RenditionManager(root).Renditions);
            // RemoveAllRenditions returns how many renditions it removed. Print is already gone,
            // so the count is 1.
            Assert.Equal(1, manager.RemoveAllRenditions(false));
            manager.Write(root);
            Assert.Empty(new RenditionManager(root).Renditions);
            root.Close();
        }

        [Fact]
        public void EmptiedRenditionListReopens()
        {
            StorageRoot root = StorageRoot.Open(_path, FileMode.Create, FileAccess.ReadWrite);
            RenditionManager manager = new RenditionManager(root);
            RenditionInfo print = manager.CreateRendition("print");
            print.MimeType = "text/plain";
            print.AddStartStream(new StreamInfo(root, "print"));
            manager.Write(root);
            // Writing after the only rendition is removed leaves an empty list in the file. After
            // reopening, that list must read as empty and still accept a new rendition.
            manager.RemoveRendition("print", false);
            manager.Write(root);
            root.Close();

            root = StorageRoot.Open(_path, FileMode.Open, FileAccess.ReadWrite);
            manager = new RenditionManager(root);
            Assert.Empty(manager.Renditions);
            RenditionInfo screen = manager.CreateRendition("screen");
            screen.MimeType = "text/plain";
            screen.AddStartStream(new StreamInfo(root, "screen"));
            manager.Write(root);
            Assert.Equal("screen", new RenditionManager(root).Renditions[0].ID);
            root.Close();
        }

        /// <summary>
        /// Acts as the host object passed to OnRenditionListTag. Saved keeps the MemoryStream
        /// handed to AddContainerStream so that the test can build a RenditionManager from it.
        /// </summary>
        public class ListHost
        {
            public StorageRoot Root;
            public MemoryStream Saved;

            public StreamInfo GetContainerStreamInfo(string path) { return new StreamInfo(Root, path); }

            /// <summary>
            /// The path argument is not used; only the list stream is kept.
            /// </summary>
            public void AddContainerStream(string path, MemoryStream list) { Saved = list; }
        }

        [Fact]
        public void RenditionListReadFromXml()
        {
            ListHost host = new ListHost { Root = StorageRoot.Open(_path, FileMode.Create, FileAccess.ReadWrite) };
            // The XML rendition has a start file and a second file. The Description attribute
            // comes back as Name, and both files come back as references.
            new RenditionManager().OnRenditionListTag(host,
                "<RenditionList><Rendition RenditionID='a' MIMEType='text/plain' Description='A'>"
                + "<File RelPath='Docs\\a' StartStream='True'/><File RelPath='Docs\\b'/></Rendition></RenditionList>");
            RenditionInfoCollection renditions = new RenditionManager(host.Saved).Renditions;
            Assert.Equal("A", renditions[0].Name);
            Assert.Equal("Docs\\a", renditions[0].GetStartStreamPath());
            Assert.Equal(2, renditions[0].RenditionCompoundFileReferences.Count);
            // Two files marked as start streams in one rendition are refused with
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => new RenditionManager().OnRenditionListTag(host,
                "<RenditionList><Rendition RenditionID='a' MIMEType='text/plain'>"
                + "<File RelPath='a' StartStream='True'/><File RelPath='b' StartStream='True'/></Rendition></RenditionList>"));
            host.Root.Close();
        }

        static X509Certificate2 SelfSignedCertificate()
        {
            // The Guid makes the subject unique on each run, so a certificate left over from an
            // earlier run does not collide with this one in the stores. The key is RSA 2048,
            // signed with SHA-256 and PKCS#1 padding.
            CertificateRequest request = new CertificateRequest("CN=Signer " + Guid.NewGuid(), RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The key-usage extension allows digital signatures and is marked non-critical.
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, false));
            // The validity runs from a day before now to a day after, so the certificate is
            // current while the test runs.
            return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        }

        // The signature processor looks the signer's key up in the user's personal store, among
        // the certificates that validate; the self-signed certificate is trusted as a root for that.
        static void Install(X509Certificate2 certificate, bool add)
        {
            foreach (string name in new[] { "My", "Root" })
            {
                using (X509Store store = new X509Store(name, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    // The same call adds the certificate to, or removes it from, both stores,
                    // depending on add.
                    if (add) store.Add(certificate); else store.Remove(certificate);
                }
            }
        }

        [Fact]
        public void SignaturesSignVerifyAndRemove()
        {
            StorageRoot root = StorageRoot.Open(_path, FileMode.Create, FileAccess.ReadWrite);
            Write(new StreamInfo(root, "a"), "first");
            Write(new StreamInfo(root, "b"), "second");
            X509Certificate2 certificate = SelfSignedCertificate();
            Install(certificate, true);
            DigitalSignatureManager manager = new DigitalSignatureManager(root);
            Assert.False(manager.IsSigned());
            // A null entry in the reference array is refused with ArgumentException before
            // anything is signed.
            Assert.Throws<ArgumentException>(() => manager.Sign(DigitalSignatureManager.DigitalSignatureProcessor.Xml,
                new CompoundFileReference[] { new CompoundFileStreamReference("a"), null }, certificate, null, false, IntPtr.Zero));
            // The first signature covers a and b and the second covers a alone, so two signatures
            // are counted after reopening.
            Assert.True(manager.Sign(DigitalSignatureManager.DigitalSignatureProcessor.Xml,
                new CompoundFileReference[] { new CompoundFileStreamReference("a"), new CompoundFileStreamReference("b") }, certificate, null, false, IntPtr.Zero));
            Assert.True(manager.Sign(DigitalSignatureManager.DigitalSignatureProcessor.Xml, new CompoundFileStreamReference("a"), certificate, null, false, IntPtr.Zero));
            root.Close();

            root = StorageRoot.Open(_path, FileMode.Open, FileAccess.ReadWrite);
            manager = new DigitalSignatureManager(root);
            Assert.True(manager.IsSigned());
            Assert.Equal(2, manager.SignatureCount);
            Assert.Equal(DigitalSignature.VerifyResult.Success, manager.VerifySignatures(null, true));
            string identifier = manager.Signatures[0].Identifier;
            DigitalSignature signature = manager.GetSignature(identifier);
            // GetSigner returns the certificate's encoded bytes, which equal RawData, and the
            // signing time is reported in UTC.
            Assert.Equal(certificate.RawData, signature.GetSigner());
            Assert.Equal(certificate.Thumbprint, signature.GetX509Certificate().Thumbprint);
            Assert.Equal(DateTimeKind.Utc, signature.SigningTime().Kind);

            // Rewriting b breaks only the signature that covered it. The signature over a alone
            // still verifies.
            Write(new StreamInfo(root, "b"), "changed");
            List<string> invalid = new List<string>();
            manager = new DigitalSignatureManager(root);
            Assert.Equal(DigitalSignature.VerifyResult.InvalidSignature, manager.VerifySignatures(
                delegate(DigitalSignature bad, DigitalSignature.VerifyResult result)
                {
                    // The callback records the reference count, which the test expects to be 3 for
                    // the signature over a and b, along with the result.
                    invalid.Add(bad.References.Count + " " + result);
                    // Removing the bad signature inside the callback is allowed. A new manager
                    // then verifies Success, because only the signature over a remains.
                    manager.RemoveSignature(bad.Identifier);
                    return true;
                }, true));
            Assert.Equal(new List<string> { "3 InvalidSignature" }, invalid);

            Assert.Equal(DigitalSignature.VerifyResult.Success, new DigitalSignatureManager(root).VerifySignatures(null, true));
            // Removing an identifier that matches no signature throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => manager.RemoveSignature(Guid.NewGuid().ToString()));
            manager.RemoveAllSignatures();
            Assert.False(new DigitalSignatureManager(root).IsSigned());
            Assert.True(manager.Sign(DigitalSignatureManager.DigitalSignatureProcessor.Xml, new CompoundFileStreamReference("a"), certificate, null, false, IntPtr.Zero));
            // Signing again after RemoveAllSignatures must create the Version stream under the
            // signature storage again.
            Assert.True(new StreamInfo(root, "\x0006DigitalSignature\\\x0006Version").Exists);

            // A reference map emptied in memory is not read back from the stream.
            ReferenceSignatureMap map = new ReferenceSignatureMap(root, "\x0006DigitalSignature\\RefSigMap", false);
            map.Load();
            // A signature's identifier string parses as a Guid, which is the key the map is
            // queried with.
            Guid signed = new Guid(manager.Signatures[0].Identifier);
            Assert.True(map.GetEnumerator(signed).MoveNext());
            map.Remove(signed);
            Assert.False(map.GetEnumerator(signed).MoveNext());
            root.Close();
            // Takes the certificate out of both stores again.
            Install(certificate, false);
        }
    }
}
