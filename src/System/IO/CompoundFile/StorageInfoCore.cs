/*
 * Holds the shared state of one storage element: its external and internal names, the underlying
 * IStorage wrapper, tables of enumerators and child element cores, and helpers for long names,
 * metadata, MIME types and property sets. The two-name constructor passes a null storage. Each
 * constructor starts both tables empty and leaves the helper references null.
 */
namespace System.IO.CompoundFile
{
using System.Collections;
using System.Security;
using MS.Internal;
using System.Security.Permissions;
using MS.Win32;
using MS.Internal.CompoundFile;

/// <summary>Core object for all information about Storage elements.</summary>
internal class StorageInfoCore
  {
    internal string         storageNameExternal;
    internal string         storageNameInternal;
    
    internal Native.SecuritySuppressedIStorage           securitySuppressedIStorage;
    internal Hashtable      validEnumerators;
    internal Hashtable      elementInfoCores;
    internal LongNameManager longNameManager;
    internal CompoundFileMetadataStorageManager metadataManager;
    internal MimeTypeTable  typeTable;
    internal ArrayList      propertySetStoragePointerHolders; 

    internal StorageInfoCore(string nameExternal, string nameInternal) : this(nameExternal, nameInternal, null ) 
        {}

        
    internal StorageInfoCore(string nameExternal, string nameInternal, Native.SecuritySuppressedIStorage storage)
        {  
        longNameManager = null;
        metadataManager = null;
        storageNameExternal = nameExternal;
        storageNameInternal = nameInternal;
        securitySuppressedIStorage = storage;
        validEnumerators = new Hashtable();
        elementInfoCores = new Hashtable();
        typeTable = null;                
        }
  }
}
