/*
 * The root storage of a compound file, opened on a path or on a seekable Stream (through
 * LockBytesOnStream). OpenAccess is the access it was opened with; Close commits the changes of a
 * writable root and closes the file.
 */
namespace System.IO.CompoundFile
{
    using System;
    using System.IO;
    using System.Windows;
    using MS.Internal.CompoundFile;

    public class StorageRoot : StorageInfo, IDisposable
    {
        private FileAccess _openAccess;
        private DataSpaceManager _dataSpaceManager;

        private StorageRoot(Native.SecuritySuppressedIStorage storage, FileAccess access)
            : base(storage)
        {
            _openAccess = access;
        }

        public static StorageRoot Open(string path, FileMode mode, FileAccess access)
        {
            ContainerUtilities.CheckAgainstNull(path, "path");
            int stgMode = StgModeFor(access);
            Native.SecuritySuppressedIStorage storage;
            bool exists = File.Exists(path);
            if (exists && mode == FileMode.CreateNew)
            {
                throw new IOException(SR.Get(SRID.ElementExists, new object[] { path }));
            }
            if (mode == FileMode.Create || mode == FileMode.CreateNew || (mode == FileMode.Truncate && exists) || (mode == FileMode.OpenOrCreate && !exists))
            {
                Native.StgCreateDocfile(path, stgMode | Native.STGM_CREATE, 0, out storage);
            }
            else
            {
                Native.StgOpenStorage(path, null, stgMode, IntPtr.Zero, 0, out storage);
            }
            return new StorageRoot(storage, access);
        }

        // An empty stream gets a new compound file; the stream's CanWrite gives the access.
        public static StorageRoot Open(Stream baseStream)
        {
            ContainerUtilities.CheckAgainstNull(baseStream, "baseStream");
            FileAccess access = baseStream.CanWrite ? FileAccess.ReadWrite : FileAccess.Read;
            int stgMode = StgModeFor(access);
            LockBytesOnStream lockBytes = new LockBytesOnStream(baseStream);
            Native.SecuritySuppressedIStorage storage;
            if (baseStream.Length == 0)
            {
                Native.StgCreateDocfileOnILockBytes(lockBytes, stgMode | Native.STGM_CREATE, 0, out storage);
            }
            else
            {
                Native.StgOpenStorageOnILockBytes(lockBytes, null, stgMode, IntPtr.Zero, 0, out storage);
            }
            return new StorageRoot(storage, access);
        }

        public FileAccess OpenAccess
        {
            get { return _openAccess; }
        }

        public DataSpaceManager GetDataSpaceManager()
        {
            if (_dataSpaceManager == null)
            {
                // Set before loading, so the streams the manager reads find it with no data spaces yet.
                _dataSpaceManager = new DataSpaceManager(this);
                _dataSpaceManager.Load();
            }
            return _dataSpaceManager;
        }

        public void Flush()
        {
            if (_openAccess != FileAccess.Read)
            {
                core.securitySuppressedIStorage.Commit(0);
            }
        }

        public void Close()
        {
            if (core.securitySuppressedIStorage != null)
            {
                Flush();
                core.securitySuppressedIStorage.Release();
                core.securitySuppressedIStorage = null;
            }
        }

        void IDisposable.Dispose()
        {
            Close();
        }
    }
}
