/*
 * A storage in a compound file, named by its parent and a name or a backslash-separated path.
 * Its state lives in a StorageInfoCore that the parent keeps per child name, so every StorageInfo
 * for the same storage shares it. Names the storage engine cannot hold are mapped to short
 * internal names by the parent's LongNameManager, whose table is written when a mapped element
 * is made or deleted. Children whose external names begin with a control character are the library's own
 * and are not listed.
 */
namespace System.IO.CompoundFile
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Runtime.InteropServices.ComTypes;
    using System.Windows;
    using MS.Internal.CompoundFile;

    public class StorageInfo : IEnumerable
    {
        private StorageInfo parentStorage;
        private StorageRoot rootStorage;
        internal StorageInfoCore core;

        // The root's own StorageInfo: no parent, no name.
        internal StorageInfo(Native.SecuritySuppressedIStorage storage)
        {
            core = new StorageInfoCore(String.Empty, String.Empty, storage);
            rootStorage = (StorageRoot)this;
        }

        public StorageInfo(StorageInfo parent, string name)
        {
            ContainerUtilities.CheckAgainstNull(parent, "parent");
            ContainerUtilities.CheckAgainstNull(name, "name");
            string[] path = name.Split('\\');
            for (int i = 0; i < path.Length - 1; i++)
            {
                parent = new StorageInfo(parent, path[i]);
            }
            string leaf = path[path.Length - 1];
            parentStorage = parent;
            rootStorage = parent.Root;
            core = parent.core.elementInfoCores[leaf] as StorageInfoCore;
            if (core == null)
            {
                core = new StorageInfoCore(leaf, parent.InternalNameFor(leaf));
                parent.core.elementInfoCores[leaf] = core;
            }
        }

        public string Name
        {
            get { return core.storageNameExternal; }
        }

        public string FullName
        {
            get
            {
                if (parentStorage == null || parentStorage.parentStorage == null)
                {
                    return Name;
                }
                return parentStorage.FullName + "\\" + Name;
            }
        }

        public StorageRoot Root
        {
            get { return rootStorage; }
        }

        public bool Exists
        {
            get { return OpenedStorage != null; }
        }

        public void Create()
        {
            if (!parentStorage.Exists)
            {
                parentStorage.Create();
            }
            if (!Exists)
            {
                parentStorage.SafeIStorage.CreateStorage(core.storageNameInternal, StgMode | Native.STGM_CREATE, 0, 0, out core.securitySuppressedIStorage);
                parentStorage.NameMapChanged(Name, core.storageNameInternal, false);
            }
        }

        // Deletes the storage; without recursive, only an empty one.
        public void Delete(bool recursive)
        {
            if (!Exists)
            {
                return;
            }
            if (!recursive && GetEnumerator().MoveNext())
            {
                throw new IOException(SR.Get(SRID.StorageNotEmpty, new object[] { FullName }));
            }
            parentStorage.SafeIStorage.DestroyElement(core.storageNameInternal);
            // The type tables, metadata and long names inside go with the storage; the data spaces
            // of its streams are kept by the root.
            Root.GetDataSpaceManager().RemoveDataSpacesUnder(FullName);
            core.securitySuppressedIStorage = null;
            core.elementInfoCores.Clear();
            core.longNameManager = null;
            core.typeTable = null;
            core.metadataManager = null;
            parentStorage.NameMapChanged(Name, core.storageNameInternal, true);
        }

        // Lists the child streams (StreamInfo) and storages (StorageInfo).
        public IEnumerator GetEnumerator()
        {
            ArrayList children = new ArrayList();
            Native.IEnumSTATSTG elements;
            SafeIStorage.EnumElements(0, IntPtr.Zero, 0, out elements);
            STATSTG[] element = new STATSTG[1];
            int fetched;
            for (elements.Next(1, element, out fetched); fetched == 1; elements.Next(1, element, out fetched))
            {
                string name = LongNames.GetExternalName(element[0].pwcsName);
                if (name[0] < ' ')
                {
                    continue;
                }
                children.Add(element[0].type == Native.STGTY_STORAGE ? new StorageInfo(this, name) : new StreamInfo(this, name));
            }
            return children.GetEnumerator();
        }

        internal int StgMode
        {
            get { return StgModeFor(Root.OpenAccess); }
        }

        internal static int StgModeFor(FileAccess access)
        {
            return (access == FileAccess.Read ? Native.STGM_READ : Native.STGM_READWRITE) | Native.STGM_SHARE_EXCLUSIVE;
        }

        // The open storage, or null when it does not exist.
        internal Native.SecuritySuppressedIStorage OpenedStorage
        {
            get
            {
                if (parentStorage == null)
                {
                    return core.securitySuppressedIStorage;
                }
                Native.SecuritySuppressedIStorage parent = parentStorage.OpenedStorage;
                Native.SecuritySuppressedIStorage storage;
                if (parent == null || parent.OpenStorage(core.storageNameInternal, null, StgMode, IntPtr.Zero, 0, out storage) != Native.S_OK)
                {
                    return null;
                }
                core.securitySuppressedIStorage = storage;
                return storage;
            }
        }

        internal Native.SecuritySuppressedIStorage SafeIStorage
        {
            get
            {
                Native.SecuritySuppressedIStorage storage = OpenedStorage;
                if (storage == null)
                {
                    throw new DirectoryNotFoundException(SR.Get(SRID.ElementNotFound, new object[] { FullName }));
                }
                return storage;
            }
        }

        internal LongNameManager LongNames
        {
            get
            {
                if (core.longNameManager == null)
                {
                    core.longNameManager = new LongNameManager(this);
                    if (Exists)
                    {
                        core.longNameManager.ReadLongNameMapTable();
                    }
                }
                return core.longNameManager;
            }
        }

        // The name a child is stored under.
        internal string InternalNameFor(string externalName)
        {
            return LongNameManager.ChooseNameForDocFileAPI(externalName, LongNames.GetInternalName(externalName));
        }

        // A child stored under a mapped name was made or deleted: the mapping table is rewritten.
        internal void NameMapChanged(string externalName, string internalName, bool deleted)
        {
            if (externalName.Length == internalName.Length)
            {
                return;
            }
            if (deleted)
            {
                LongNames.RemoveNameMap(externalName, internalName);
                core.elementInfoCores.Remove(externalName);
            }
            LongNames.WriteLongNameMapTable();
        }
    }
}
