/*
 * REPLACEMENT for the operating system's structured-storage engine, which this platform lacks. It
 * implements the entry points and interfaces that MS.Internal.CompoundFile.Native declares over
 * the OpenMcdf package, which reads and writes real compound files: on a path, or on an
 * ILockBytes through a stream that forwards to it. Storages and streams are reopened from the root
 * on each call, since the engine's cached directory entries go stale when a sibling changes
 * through another handle. A property set is kept in a stream of the file
 * as a count and name/value string pairs. Only the members the library calls are here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using OpenMcdf;

namespace MS.Internal.CompoundFile
{
    internal static partial class Native
    {
        internal static partial void StgCreateDocfile(string pwcsName, int grfMode, int reserved, out SecuritySuppressedIStorage ppstgOpen)
        {
            // grfMode is ignored here, unlike the system call, which honours the creation and
            // sharing flags it carries.
            ppstgOpen = new StorageOnMcdf(RootStorage.Create(pwcsName));
        }

        internal static partial void StgOpenStorage(string pwcsName, SecuritySuppressedIStorage pstgPriority, int grfMode, IntPtr snbExclude, int reserved, out SecuritySuppressedIStorage ppstgOpen)
        {
            // Only the write bits of grfMode are read here; sharing and transaction flags,
            // pstgPriority and snbExclude are ignored, whereas the system call acts on them.
            FileAccess access = (grfMode & (STGM_WRITE | STGM_READWRITE)) == 0 ? FileAccess.Read : FileAccess.ReadWrite;
            ppstgOpen = new StorageOnMcdf(RootStorage.Open(pwcsName, FileMode.Open, access));
        }

        internal static partial void StgCreateDocfileOnILockBytes(ILockBytes plkbyt, int grfMode, int reserved, out SecuritySuppressedIStorage ppstgOpen)
        {
            ppstgOpen = new StorageOnMcdf(RootStorage.Create(new LockBytesStream(plkbyt), OpenMcdf.Version.V3, StorageModeFlags.LeaveOpen));
        }

        internal static partial void StgOpenStorageOnILockBytes(ILockBytes plkbyt, SecuritySuppressedIStorage pstgPriority, int grfMode, IntPtr snbExclude, int reserved, out SecuritySuppressedIStorage ppstgOpen)
        {
            ppstgOpen = new StorageOnMcdf(RootStorage.Open(new LockBytesStream(plkbyt), StorageModeFlags.LeaveOpen));
        }

        internal static partial void StgCreatePropStg(SecuritySuppressedIStream pUnk, ref Guid fmtid, ref Guid pclsid, int grfFlags, int dwReserved, out SecuritySuppressedIPropertyStorage ppPropStg)
        {
            // fmtid, pclsid and grfFlags are ignored, and values are strings keyed by name in this
            // stub's own layout, where the system function writes a standard serialized property
            // set holding typed values.
            ppPropStg = new PropertyStorageOnStream(pUnk, false);
        }

        internal static partial void StgOpenPropStg(SecuritySuppressedIStream pUnk, ref Guid fmtid, int grfFlags, int dwReserved, out SecuritySuppressedIPropertyStorage ppPropStg)
        {
            ppPropStg = new PropertyStorageOnStream(pUnk, true);
        }

        private static STATSTG StatOf(EntryInfo entry)
        {
            // Only the name, type and size are filled here; times, class ID and mode stay at their
            // defaults, whereas the system's Stat fills them.
            STATSTG statstg = new STATSTG();
            statstg.pwcsName = entry.Name;
            statstg.type = entry.Type == EntryType.Storage ? STGTY_STORAGE : STGTY_STREAM;
            statstg.cbSize = entry.Length;
            return statstg;
        }

        // Named by its parent and name, and opened afresh from the root on each call, so no
        // directory entry the engine caches goes stale while the storage's elements change.
        private sealed class StorageOnMcdf : SecuritySuppressedIStorage
        {
            private readonly RootStorage _root;
            private readonly StorageOnMcdf _parent;
            private readonly string _name;

            internal StorageOnMcdf(RootStorage root)
            {
                _root = root;
            }

            private StorageOnMcdf(StorageOnMcdf parent, string name)
            {
                _parent = parent;
                _name = name;
            }

            internal Storage Current
            {
                get { return _parent == null ? _root : _parent.Current.OpenStorage(_name); }
            }

            public void CreateStream(string pwcsName, int grfMode, int reserved1, int reserved2, out SecuritySuppressedIStream ppstm)
            {
                if ((grfMode & STGM_CREATE) != 0 && Current.ContainsEntry(pwcsName))
                {
                    Current.Delete(pwcsName);
                }
                Current.CreateStream(pwcsName).Dispose();
                ppstm = new StreamOnMcdf(this, pwcsName);
            }

            public int OpenStream(string pwcsName, IntPtr reserved1, int grfMode, int reserved2, out SecuritySuppressedIStream ppstm)
            {
                EntryInfo entry;
                ppstm = Current.TryGetEntryInfo(pwcsName, out entry) && entry.Type == EntryType.Stream ? new StreamOnMcdf(this, pwcsName) : null;
                return ppstm == null ? STG_E_FILENOTFOUND : S_OK;
            }

            public void CreateStorage(string pwcsName, int grfMode, int reserved1, int reserved2, out SecuritySuppressedIStorage ppstg)
            {
                if ((grfMode & STGM_CREATE) != 0 && Current.ContainsEntry(pwcsName))
                {
                    Current.Delete(pwcsName);
                }
                Current.CreateStorage(pwcsName);
                ppstg = new StorageOnMcdf(this, pwcsName);
            }

            public int OpenStorage(string pwcsName, SecuritySuppressedIStorage pstgPriority, int grfMode, IntPtr snbExclude, int reserved, out SecuritySuppressedIStorage ppstg)
            {
                EntryInfo entry;
                ppstg = Current.TryGetEntryInfo(pwcsName, out entry) && entry.Type == EntryType.Storage ? new StorageOnMcdf(this, pwcsName) : null;
                return ppstg == null ? STG_E_FILENOTFOUND : S_OK;
            }

            public void Commit(int grfCommitFlags)
            {
                // Sub-storages commit nothing here; their changes are already in the root's engine
                // and reach the file only when the root commits.
                if (_parent == null && _root.CanWrite)
                {
                    _root.Flush(false);
                }
            }

            public void EnumElements(int reserved1, IntPtr reserved2, int reserved3, out IEnumSTATSTG ppenum)
            {
                ppenum = new EntryEnumerator(Current.EnumerateEntries().GetEnumerator());
            }

            public void DestroyElement(string pwcsName)
            {
                Current.Delete(pwcsName);
            }

            public void Release()
            {
                // The root is closed at once here, not when a reference count drops to zero as it
                // would be for a COM object.
                if (_parent == null)
                {
                    _root.Dispose();
                }
            }
        }

        // Each call opens the engine's stream afresh and closes it again, so an entry it caches
        // never goes stale while other elements of the storage change.
        private sealed class StreamOnMcdf : SecuritySuppressedIStream
        {
            private readonly StorageOnMcdf _storage;
            private readonly string _name;
            private long _position;

            internal StreamOnMcdf(StorageOnMcdf storage, string name)
            {
                _storage = storage;
                _name = name;
            }

            public void Read(byte[] pv, int cb, out int pcbRead)
            {
                using (CfbStream stream = _storage.Current.OpenStream(_name))
                {
                    stream.Position = _position;
                    pcbRead = stream.Read(pv, 0, cb);
                    _position += pcbRead;
                }
            }

            public void Write(byte[] pv, int cb, out int pcbWritten)
            {
                using (CfbStream stream = _storage.Current.OpenStream(_name))
                {
                    stream.Position = _position;
                    stream.Write(pv, 0, cb);
                    _position += cb;
                    // pcbWritten is always cb here.
                    pcbWritten = cb;
                }
            }

            public void Seek(long dlibMove, int dwOrigin, out long plibNewPosition)
            {
                STATSTG statstg;
                Stat(out statstg, 0);
                // A resulting negative position is not refused here, whereas the system stream
                // returns an error for it.
                _position = dlibMove + ((SeekOrigin)dwOrigin == SeekOrigin.Begin ? 0 : (SeekOrigin)dwOrigin == SeekOrigin.Current ? _position : statstg.cbSize);
                plibNewPosition = _position;
            }

            public void SetSize(long libNewSize)
            {
                using (CfbStream stream = _storage.Current.OpenStream(_name))
                {
                    stream.SetLength(libNewSize);
                }
            }

            public void Commit(int grfCommitFlags)
            {
            }

            public void Stat(out STATSTG pstatstg, int grfStatFlag)
            {
                EntryInfo entry;
                _storage.Current.TryGetEntryInfo(_name, out entry);
                pstatstg = StatOf(entry);
            }

            public void Release()
            {
            }
        }

        private sealed class PropertyStorageOnStream : SecuritySuppressedIPropertyStorage
        {
            private readonly SecuritySuppressedIStream _stream;
            private readonly Dictionary<string, string> _properties = new Dictionary<string, string>();

            internal PropertyStorageOnStream(SecuritySuppressedIStream stream, bool load)
            {
                _stream = stream;
                if (load)
                {
                    STATSTG statstg;
                    int read;
                    stream.Stat(out statstg, 0);
                    byte[] data = new byte[statstg.cbSize];
                    stream.Seek(0, (int)SeekOrigin.Begin, out _);
                    stream.Read(data, data.Length, out read);
                    BinaryReader reader = new BinaryReader(new MemoryStream(data, 0, read));
                    for (int count = read == 0 ? 0 : reader.ReadInt32(); count > 0; count--)
                    {
                        string name = reader.ReadString();
                        _properties[name] = reader.ReadString();
                    }
                }
            }

            public void ReadMultiple(int cpspec, string[] rgpspec, string[] rgpropvar)
            {
                for (int i = 0; i < cpspec; i++)
                {
                    string value;
                    // A name that is not stored reads as null here, where the system property
                    // storage returns an empty variant.
                    _properties.TryGetValue(rgpspec[i], out value);
                    rgpropvar[i] = value;
                }
            }

            /// <summary>
            /// propidNameFirst is ignored here; the system call uses it as the first ID it assigns
            /// to new named properties.
            /// </summary>
            public void WriteMultiple(int cpspec, string[] rgpspec, string[] rgpropvar, int propidNameFirst)
            {
                for (int i = 0; i < cpspec; i++)
                {
                    _properties[rgpspec[i]] = rgpropvar[i];
                }
            }

            public void Commit(int grfCommitFlags)
            {
                MemoryStream data = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(data);
                writer.Write(_properties.Count);
                foreach (KeyValuePair<string, string> property in _properties)
                {
                    writer.Write(property.Key);
                    writer.Write(property.Value);
                }
                _stream.SetSize(0);
                _stream.Seek(0, (int)SeekOrigin.Begin, out _);
                _stream.Write(data.ToArray(), (int)data.Length, out _);
            }
        }

        private sealed class EntryEnumerator : IEnumSTATSTG
        {
            private readonly IEnumerator<EntryInfo> _entries;

            internal EntryEnumerator(IEnumerator<EntryInfo> entries)
            {
                _entries = entries;
            }

            public void Next(int celt, STATSTG[] rgelt, out int pceltFetched)
            {
                pceltFetched = 0;
                while (pceltFetched < celt && _entries.MoveNext())
                {
                    rgelt[pceltFetched++] = StatOf(_entries.Current);
                }
            }
        }

        // The storage engine's view of an ILockBytes: a seekable stream over its ReadAt and WriteAt.
        private sealed class LockBytesStream : Stream
        {
            private readonly ILockBytes _lockBytes;
            private long _position;

            internal LockBytesStream(ILockBytes lockBytes)
            {
                _lockBytes = lockBytes;
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return true; } }
            public override bool CanWrite { get { return true; } }

            public override long Length
            {
                get
                {
                    STATSTG statstg;
                    _lockBytes.Stat(out statstg, 0);
                    return statstg.cbSize;
                }
            }

            public override long Position
            {
                get { return _position; }
                set { _position = value; }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                byte[] data = new byte[count];
                int read;
                _lockBytes.ReadAt((ulong)_position, data, count, out read);
                Array.Copy(data, 0, buffer, offset, read);
                _position += read;
                return read;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                byte[] data = new byte[count];
                Array.Copy(buffer, offset, data, 0, count);
                int written;
                _lockBytes.WriteAt((ulong)_position, data, count, out written);
                _position += written;
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                _position = offset + (origin == SeekOrigin.Begin ? 0 : origin == SeekOrigin.Current ? _position : Length);
                return _position;
            }

            public override void SetLength(long value)
            {
                _lockBytes.SetSize((ulong)value);
            }

            public override void Flush()
            {
                _lockBytes.Flush();
            }
        }
    }
}
