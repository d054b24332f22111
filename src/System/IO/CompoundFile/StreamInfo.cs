/*
 * A stream in a compound file, named by its storage and a name or a backslash-separated path.
 * Its state lives in a StreamInfoCore that the storage keeps per child name; its MIME type and
 * metadata are kept by the storage's MimeTypeTable and metadata manager. Each Open hands out
 * a StreamStream with its own position over the shared IStream; a stream opened for reading only,
 * or in a root opened for reading only, refuses writes. A stream made in a data space is opened
 * through the data space's transforms.
 */
namespace System.IO.CompoundFile
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices.ComTypes;
    using System.Windows;
    using MS.Internal.CompoundFile;

    /// <summary>
    /// Two StreamInfo objects made for the same child name of the same storage share one
    /// StreamInfoCore. They therefore share its IStream and its exposedStreams list. The class
    /// itself keeps only the parent storage and that shared core.
    /// </summary>
    public class StreamInfo
    {
        private StorageInfo parentStorage;
        internal StreamInfoCore core;

        public StreamInfo(StorageInfo parent, string streamName)
        {
            ContainerUtilities.CheckAgainstNull(parent, "parent");
            ContainerUtilities.CheckAgainstNull(streamName, "streamName");
            // The name is split at its last backslash. For example, "a\\b\\c" opens storage "a\\b"
            // under parent and names the stream "c". A name with no backslash stays in parent as
            // given.
            int separator = streamName.LastIndexOf('\\');
            if (separator >= 0)
            {
                parent = new StorageInfo(parent, streamName.Substring(0, separator));
                streamName = streamName.Substring(separator + 1);
            }
            parentStorage = parent;
            // The core is looked up by the external name, so a second StreamInfo for the same name
            // reuses it. Only a new core is given the internal name from InternalNameFor and
            // stored in the storage's table.
            core = parent.core.elementInfoCores[streamName] as StreamInfoCore;
            if (core == null)
            {
                core = new StreamInfoCore(streamName, parent.InternalNameFor(streamName), null);
                parent.core.elementInfoCores[streamName] = core;
            }
        }

        public string Name
        {
            get { return core.streamNameExternal; }
        }

        public string FullName
        {
            // Names are joined with a backslash unless the storage's own full name is empty. For
            // example, storage "a\\b" and stream "c" give "a\\b\\c", while a storage named ""
            // gives just "c".
            get { return parentStorage.FullName.Length == 0 ? Name : parentStorage.FullName + "\\" + Name; }
        }

        // The full name of the storage that holds the stream.
        public string StorageName
        {
            get { return parentStorage.FullName; }
        }

        public StorageInfo Storage
        {
            get { return parentStorage; }
        }

        public FileAccess OpenAccess
        {
            get { return parentStorage.Root.OpenAccess; }
        }

        public bool Exists
        {
            // This opens the element through OpenedStream on every call, so the answer reflects
            // the storage as it is now.
            get { return OpenedStream != null; }
        }

        public long Length
        {
            get
            {
                STATSTG statstg;
                // SafeIStream throws FileNotFoundException when the stream does not exist, so
                // Length never returns 0 for a missing stream.
                SafeIStream.Stat(out statstg, 0);
                return statstg.cbSize;
            }
        }

        // The stream's MIME type, kept in its storage's type table; null when none is set, and
        // setting null removes it.
        public string MimeType
        {
            get { return TypeTable.GetTypeForStream(Name); }
            set
            {
                TypeTable.SetTypeForStream(Name, value);
                TypeTable.Flush();
            }
        }

        /// <summary>
        /// The metadata manager is made lazily, once per storage core. Every stream of that storage
        /// then gets its dictionary from the same manager.
        /// </summary>
        public CompoundFileMetadataDictionary Metadata()
        {
            if (parentStorage.core.metadataManager == null)
            {
                parentStorage.core.metadataManager = new CompoundFileMetadataStorageManager(parentStorage);
            }
            return parentStorage.core.metadataManager.GetDictionary(core);
        }

        public Stream Create()
        {
            return Create(null);
        }

        // Makes the stream anew in the data space with the given label, or in none.
        public Stream Create(string dataSpaceLabel)
        {
            // The data space is recorded before Open, so Open's DataSpaceOf(FullName) finds the
            // label and wraps the new stream in its transforms.
            parentStorage.Root.GetDataSpaceManager().SetDataSpace(FullName, dataSpaceLabel);
            return Open(FileMode.Create, FileAccess.ReadWrite);
        }

        public Stream Open(FileMode mode)
        {
            return Open(mode, OpenAccess);
        }

        public Stream Open(FileMode mode, FileAccess access)
        {
            // A read-only root refuses any write or read-write access before anything is touched.
            if (access != FileAccess.Read && OpenAccess == FileAccess.Read)
            {
                throw new UnauthorizedAccessException(SR.Get(SRID.WriteNotSupported));
            }
            bool exists = Exists;
            if (exists && mode == FileMode.CreateNew)
            {
                throw new IOException(SR.Get(SRID.ElementExists, new object[] { FullName }));
            }
            if (!exists && (mode == FileMode.Open || mode == FileMode.Truncate || mode == FileMode.Append))
            {
                throw new FileNotFoundException(SR.Get(SRID.ElementNotFound, new object[] { FullName }));
            }
            // The stream is made when it is missing (CreateNew, Create, OpenOrCreate) and remade
            // with STGM_CREATE when Create finds it existing, which replaces its contents.
            if (!exists || mode == FileMode.Create)
            {
                if (!parentStorage.Exists)
                {
                    parentStorage.Create();
                }
                parentStorage.SafeIStorage.CreateStream(core.streamNameInternal, parentStorage.StgMode | Native.STGM_CREATE, 0, 0, out core.securitySuppressedIStream);
                // The name map is told only of a newly made element, not of one that Create
                // replaced.
                if (!exists)
                {
                    parentStorage.NameMapChanged(Name, core.streamNameInternal, false);
                }
            }
            // Each call adds a new StreamStream with its own position to core.exposedStreams, even
            // when other views of the stream are open.
            Stream stream = new StreamStream(core, access);
            DataSpaceManager dataSpaces = parentStorage.Root.GetDataSpaceManager();
            // The label is read afresh on each Open, so a stream without a data space is returned
            // bare as a StreamStream.
            core.dataSpaceLabel = dataSpaces.DataSpaceOf(FullName);
            if (core.dataSpaceLabel != null)
            {
                stream = dataSpaces.GetTransformedStream(stream, core.dataSpaceLabel);
            }
            // Truncate and Append act on the returned stream, which may be the transformed one, so
            // lengths and ends are those the transform exposes.
            if (mode == FileMode.Truncate)
            {
                stream.SetLength(0);
            }
            else if (mode == FileMode.Append)
            {
                stream.Seek(0, SeekOrigin.End);
            }
            return stream;
        }

        public void Delete()
        {
            if (Exists)
            {
                parentStorage.SafeIStorage.DestroyElement(core.streamNameInternal);
                // The cached IStream is dropped so later calls reopen through OpenedStream and see
                // the element as gone.
                core.securitySuppressedIStream = null;
                // The data space entry, MIME type and metadata are cleared after the element is
                // destroyed, then the name map is told of the removal.
                parentStorage.Root.GetDataSpaceManager().SetDataSpace(FullName, null);
                MimeType = null;
                CompoundFileMetadataStorageManager.DeleteDictionary(parentStorage, core);
                parentStorage.NameMapChanged(Name, core.streamNameInternal, true);
            }
        }

        // The open stream, or null when it does not exist.
        private Native.SecuritySuppressedIStream OpenedStream
        {
            get
            {
                Native.SecuritySuppressedIStorage parent = parentStorage.OpenedStorage;
                Native.SecuritySuppressedIStream stream;
                // A missing parent storage and any failing HRESULT from OpenStream both count as
                // "does not exist".
                if (parent == null || parent.OpenStream(core.streamNameInternal, IntPtr.Zero, parentStorage.StgMode, 0, out stream) != Native.S_OK)
                {
                    return null;
                }
                // Only the first opened IStream is kept in the core, so every view keeps using
                // that one shared object.
                if (core.securitySuppressedIStream == null)
                {
                    core.securitySuppressedIStream = stream;
                }
                return core.securitySuppressedIStream;
            }
        }

        private MimeTypeTable TypeTable
        {
            get
            {
                // The type table is made lazily, once per storage core, and shared by all streams
                // of that storage.
                if (parentStorage.core.typeTable == null)
                {
                    parentStorage.core.typeTable = new MimeTypeTable(parentStorage);
                }
                return parentStorage.core.typeTable;
            }
        }

        private Native.SecuritySuppressedIStream SafeIStream
        {
            get
            {
                if (OpenedStream == null)
                {
                    throw new FileNotFoundException(SR.Get(SRID.ElementNotFound, new object[] { FullName }));
                }
                return core.securitySuppressedIStream;
            }
        }
    }

    // One opened view of a stream: its own position over the element's shared IStream.
    internal class StreamStream : Stream
    {
        /// <summary>
        /// This field is null once the view is disposed. The Can* properties then report false and
        /// IStream throws ObjectDisposedException.
        /// </summary>
        private StreamInfoCore _core;
        private FileAccess _access;
        /// <summary>
        /// The position belongs to this view alone. The shared IStream's seek pointer is set from
        /// it before each read or write.
        /// </summary>
        private long _position;

        internal StreamStream(StreamInfoCore core, FileAccess access)
        {
            _core = core;
            _access = access;
            core.exposedStreams.Add(this);
        }

        public override bool CanRead
        {
            get { return _core != null && _access != FileAccess.Write; }
        }

        public override bool CanSeek
        {
            get { return _core != null; }
        }

        public override bool CanWrite
        {
            get { return _core != null && _access != FileAccess.Read; }
        }

        public override long Length
        {
            get
            {
                STATSTG statstg;
                IStream.Stat(out statstg, 0);
                return statstg.cbSize;
            }
        }

        public override long Position
        {
            get { return _position; }
            // Setting the position goes through Seek, so a negative value throws IOException.
            set { Seek(value, SeekOrigin.Begin); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!CanRead)
            {
                throw new NotSupportedException(SR.Get(SRID.ReadNotSupported));
            }
            // An offset of 0 reads straight into the caller's buffer. Otherwise the bytes go into
            // a temporary array of count bytes and only those read are copied. For example, offset
            // 4, count 10 and 6 bytes read fill buffer[4..9].
            byte[] data = (offset == 0) ? buffer : new byte[count];
            int read;
            // The shared IStream is sought to this view's position first, since another view may
            // have moved its pointer.
            IStream.Seek(_position, (int)SeekOrigin.Begin, out _);
            IStream.Read(data, count, out read);
            if (data != buffer)
            {
                Array.Copy(data, 0, buffer, offset, read);
            }
            _position += read;
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!CanWrite)
            {
                throw new NotSupportedException(SR.Get(SRID.WriteNotSupported));
            }
            byte[] data = buffer;
            if (offset != 0)
            {
                data = new byte[count];
                Array.Copy(buffer, offset, data, 0, count);
            }
            int written;
            IStream.Seek(_position, (int)SeekOrigin.Begin, out _);
            IStream.Write(data, count, out written);
            // The position advances by the bytes actually written, which may be fewer than count.
            _position += written;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            // Begin adds 0, Current adds this view's position, and End adds the current Length.
            // For example, End with offset -2 on a 10-byte stream gives 8. Positions past the end
            // are kept as given.
            long position = offset + (origin == SeekOrigin.Begin ? 0 : origin == SeekOrigin.Current ? _position : Length);
            if (position < 0)
            {
                throw new IOException(SR.Get(SRID.SeekNegative));
            }
            _position = position;
            return _position;
        }

        public override void SetLength(long value)
        {
            if (!CanWrite)
            {
                throw new NotSupportedException(SR.Get(SRID.WriteNotSupported));
            }
            // Only the IStream size changes; this view's position is left as it was, even past the
            // new end.
            IStream.SetSize(value);
        }

        public override void Flush()
        {
            IStream.Commit(0);
        }

        protected override void Dispose(bool disposing)
        {
            if (_core != null)
            {
                // Only a writable view whose core still holds an IStream commits on dispose.
                if (CanWrite && _core.securitySuppressedIStream != null)
                {
                    Flush();
                }
                _core.exposedStreams.Remove(this);
                // Clearing the core makes a second Dispose do nothing but the base call.
                _core = null;
            }
            base.Dispose(disposing);
        }

        private Native.SecuritySuppressedIStream IStream
        {
            get
            {
                if (_core == null)
                {
                    throw new ObjectDisposedException(null);
                }
                return _core.securitySuppressedIStream;
            }
        }
    }
}
