/*
 * Maps stream and storage names that a compound file cannot hold to generated short names, and
 * persists that mapping in a hidden stream of the containing storage. GetInternalName lowercases
 * names that fit. For names that don't, it builds the flat-list tables on first demand, then looks
 * up or generates a short name; GetExternalName maps a short name back through the same tables.
 * ReadLongNameMapTable loads the tables from the stream and WriteLongNameMapTable saves or deletes
 * it, so a caller reads before mapping names and writes after changing them. The three hashtables
 * and the table type are shared state that the mapping, reading and writing methods all read and
 * update.
 */
using System;
using System.IO;
using System.Globalization;
using System.Diagnostics;
using System.Collections;
using System.Text;
using System.Windows;
using MS.Internal.CompoundFile;

namespace System.IO.CompoundFile
{
    internal class LongNameManager
    {
        //
        //  This class is very simplishly designed to generate short
        //  names corresonding to strings which are potentially too 
        //  long to be stream/storage names in a CompoundFile.  The
        //  basis of the current design is 1) easy to use for low
        //  numbers of names, 2) deterministic and quick to look up
        //  mappings once they've been looked up or generated, 3)
        //  if you're going to have more than 20-40 such object names,
        //  this probably isn't the mechanism you want to use.
        //
        //  The main required initialization sequence is to create
        //  the class with a containing StorageInfo (used for reading 
        //  and writing the name table with the CompoundFile).  The
        //  structures only actually get read and written to the compound
        //  file when you call ReadLongNameMapTable() and
        //  WriteLongNameMapTable().

        //  This is not thread safe, so be careful not to make this reentrant.

        //  The name of the hidden stream used to persist mapping tables.
        internal const string MappingTableStreamName = "\x0006" + "NameMapTable";

        /// <summary>
        /// Only keeps the storage and builds the version stamp; no stream is touched until
        /// ReadLongNameMapTable or WriteLongNameMapTable is called, and the tables start absent
        /// with type None.
        /// </summary>
        internal LongNameManager(StorageInfo containerStorage)
        {
            _associatedStorage = containerStorage;
            _defaultFormatVersion = new FormatVersion(LongNameManager._defaultFormatVersionString,
                                                     LongNameManager._defaultFormatVersionTuple);
            ClearNameStructures();
        }

        //  Gets an internal CompoundFile-supported unique name from a passed-in external CompoundFile
        //  user supplied stream/storage name.  We attempt to compute the internal, CompoundFile accepted
        //  name first, and if that is not possible we then we then look up a previously generated name.
        //  If we cannot find one we generate one and return it (adding it to the table in the process).
        internal string GetInternalName(string externalName)
        {
            string result = null;

            // Names of at most 31 characters with none of ':', '/', '!' or '\\' are used directly
            // after lowercasing, so "Content" becomes "content" and gets no table entry.
            if (IsValidCompoundFileName(externalName))
            {
                result = LongNameManager.NormalizeNameString(externalName);
            }
            else
            {
                // The tables are created for the first name that needs mapping, which also
                // switches the table type from None to FlatList; a table already loaded by
                // ReadLongNameMapTable is reused as is.
                if (_mapHashtable == null)
                    InitNameStructuresToDefault();

                // The lowercased form is the lookup key, so two casings of the same long name
                // share one short name, while the first casing seen is kept in _originalNames for
                // writing back.
                string longNoDecorate = NormalizeAndStoreNameString(externalName);
                Debug.Assert(longNoDecorate != null, "unexpected null result of Normalize* routine called");

                // A name already mapped gets the same short name on every call; only an unmapped
                // name causes a new one to be generated.
                result = FindNameMapping(longNoDecorate);
                if (result == null)
                {
                    result = GenerateNameMapping(longNoDecorate);
                }
            }

            return result;
        }

        //  Looks up the external name given a CompoundFile unique internal name - in the rare cases that
        //  external names are longer than internal names, this is used to figure out which is which 
        internal string GetExternalName(string internalName)
        {
            string result = null;

            //  dispatch on the kind of table that was read, if existent
            switch (_tableType)
            {
                // With no table read or built, an internal name is also its external name.
                case TableType.None:
                    result = internalName;
                    break;

                // A generated short name maps back to the lowercased long name; a name not in the
                // table, such as one that fit as is, comes back unchanged.
                case TableType.FlatList:
                    if (_shortNamesInUse == null)
                    {
                        throw new NotSupportedException();
                    }

                    if (_shortNamesInUse.ContainsKey(internalName))
                    {
                        result = (string) _shortNamesInUse[internalName];
                        break;
                    }

                    result = internalName;
                    break;

                default:
                    throw new InvalidOperationException(SR.Get(SRID.InvalidTableType));
            }

            return result;
        }

        /// <summary>
        /// The external name is lowercased to match the table keys while the internal name is used
        /// exactly as given; each table is skipped if it was never built, so a call before any
        /// mapping changes nothing.
        /// </summary>
        internal void RemoveNameMap(string externalName, string internalName)
        {
            //  Normalize the string so we remove case sensitivity
            string normExtName = LongNameManager.NormalizeNameString(externalName);

            //  Remove all the unused bookkeeping entries from our tables
            if (_mapHashtable != null)
                _mapHashtable.Remove(normExtName);
            if (_originalNames != null)
                _originalNames.Remove(normExtName);
            if (_shortNamesInUse != null)
                _shortNamesInUse.Remove(internalName);
        }

        internal void ReadLongNameMapTable()
        {
            // The stream holds a format version, then a little-endian Int32 whose low byte names
            // the table type, then the table body; if the stream does not exist the current tables
            // are left untouched.
            StreamInfo tableInfo = new StreamInfo(_associatedStorage, LongNameManager.MappingTableStreamName);

            if (tableInfo.Exists == true)
            {
                using Stream fileStream = tableInfo.Open(FileMode.Open);

                int readBytes = 0;
                _fileFormatVersion = FormatVersion.Read(fileStream, out readBytes);
                // A table whose version this code cannot read is rejected before any of its body
                // is interpreted.
                if (_fileFormatVersion.IsReadableBy(_defaultFormatVersionTuple) == false)
                {
                    throw new InvalidOperationException(SR.Get(SRID.NameTableVersionMismatchRead));
                }

                //  Read a word to check top bit is clear (byte 0 for now)
                int initialDWord = 0;
                byte[] firstByteArray = new byte[4];
                // A stream that ends within these four bytes is closed and treated as holding no
                // table, leaving the current state as it was.
                if (4 > fileStream.Read(firstByteArray, 0, 4))
                {
                    fileStream.Close();
                    return;
                }
                // The bytes are assembled little-endian, so 01 00 00 00 gives 1, and the remainder
                // by 256 (the low byte, 1 here) selects FlatList.
                initialDWord = firstByteArray[3];
                initialDWord <<= 8;
                initialDWord += firstByteArray[2];
                initialDWord <<= 8;
                initialDWord += firstByteArray[1];
                initialDWord <<= 8;
                initialDWord += firstByteArray[0];
                _tableType = (TableType)(initialDWord % 256);

                //  dispatch on the kind of table to read
                switch (_tableType)
                {
                    case TableType.FlatList:
                        ReadFlatList(fileStream);
                        break;

                    default:
                        throw new InvalidOperationException(SR.Get(SRID.InvalidTableType));
                }


                fileStream.Close();

                // Kept so WriteFlatList writes the same leading Int32 back; it is assigned only
                // after the body was read without an exception.
                _initialInt32 = initialDWord;
            }

        }

        /// <summary>
        /// Writes the version, the leading Int32 and the table body, or removes the stream when no
        /// long names are mapped; a container opened for reading only is left alone.
        /// </summary>
        internal void WriteLongNameMapTable()
        {
            //  No writing on read-only containers
            if (_associatedStorage.Root.OpenAccess == FileAccess.Read)
                return;

            StreamInfo tableInfo = new StreamInfo(_associatedStorage, LongNameManager.MappingTableStreamName);

            if (_mapHashtable == null || _mapHashtable.Count == 0)
            {
                //  Delete the name table if it's empty and it exists (it may not already exist)
                //  This is why we have our own cache, rather than letting our tables hang around unused.
                if (tableInfo.Exists == true)
                    tableInfo.Delete();
            }
            else
            {
                // Only a table read from the file carries a version here; that version must
                // permit updates by this code's version, otherwise the write stops with an
                // exception before the stored table is truncated.
                if (_fileFormatVersion != null && _fileFormatVersion.IsUpdatableBy(_defaultFormatVersionTuple) == false)
                {
                    throw new InvalidOperationException(SR.Get(SRID.NameTableVersionMismatchWrite));
                }

                using Stream fileStream = tableInfo.Open(FileMode.Create);

                //  If our version isn't set, set it (we wrote this name table), write the version.
                if (_fileFormatVersion == null)
                {
                    _defaultFormatVersion.Write(fileStream);
                }
                else
                {
                    //  You need to write out the highest updater version!
                    _fileFormatVersion.UpdaterVersion = _defaultFormatVersionTuple;
                    _fileFormatVersion.Write(fileStream);
                }

                switch (_tableType)
                {
                    case TableType.FlatList:
                        WriteFlatList(fileStream);
                        break;

                    default:
                        throw new InvalidOperationException(SR.Get(SRID.InvalidTableType));
                }

                fileStream.Close();
            }

        }

        /// <summary>
        /// Case is removed with the invariant culture so keys compare the same whatever the current
        /// culture is; "Foo" becomes "foo".
        /// </summary>
        internal static string NormalizeNameString(string originalName)
        {
            return originalName.ToLower(CultureInfo.InvariantCulture);
        }

        //  Choose external or internal depending on length comparison if not both equal
        internal static string ChooseNameForDocFileAPI(string externalName, string internalName)
        {
            // A name that was only lowercased keeps its length, so equal lengths keep the caller's
            // casing; a 40-character name paired with its shorter generated name returns the
            // generated one.
            if (externalName.Length == internalName.Length)
                return externalName;

            return internalName;
        }

        //
        //  PRIVATE HELPER FUNCTIONS
        //

        private void ClearNameStructures()
        {
            // Returns to the unmapped state of type None with no tables, so GetExternalName passes
            // names through and GetInternalName rebuilds the tables on demand.
            _tableType = TableType.None;
            _initialInt32 = 0;
            _mapHashtable = null;
            _originalNames = null;
            _shortNamesInUse = null;
        }

        //  No lazyness, your table options, in Hastable form for now - see assignment below for version of
        //  flat list.
        private void InitNameStructuresToDefault()
        {
            // Replaces any existing tables with empty ones, dropping mappings held before the
            // call; ReadFlatList relies on this and restores the old tables itself if reading
            // fails.
            ClearNameStructures();

            //  You want a flat list table, so set it up.
            _tableType = TableType.FlatList;
            // Written as the table's leading Int32; its low byte 1 equals FlatList, which
            // ReadLongNameMapTable reads back as the table type.
            _initialInt32 = 1;
            _mapHashtable = new Hashtable(LongNameManager.NameTableInitSize);
            _originalNames = new Hashtable(LongNameManager.NameTableInitSize);
            _shortNamesInUse = new Hashtable(LongNameManager.NameTableInitSize);
        }

        //  Flat list table structure read: ReadUnicodeString(lowercase, almost certain to be above ASCII 127 at all times),
        //      ReadUnicodeString(Original)
        private void ReadFlatList(Stream tableStream)
        {
            // Stays true until the whole list was read, so an exception makes the finally block
            // put back the three tables held before the call.
            bool initsDiscarded = true;
            Hashtable hashTableStash = _mapHashtable;
            Hashtable origNamesTableStash = _originalNames;
            Hashtable cfNamesTableStash = _shortNamesInUse;

            BinaryReader reader = null;
            try
            {
                //  Get us ready by "emptying" all tables
                InitNameStructuresToDefault();

                //  Make an unicode binary reader based on the stream
                reader = new BinaryReader(tableStream, Encoding.Unicode);

                //  Read until we find a {string.Empty,string.Empty} pair
                bool endFound = false;
                string mapEntryLongNoDecorate = null;
                string mapEntryShortName = null;
                string mapEntryLongCased = null;
                string mapEntryShortNameLowered = null;
                // Each entry is two length-prefixed strings, the long name in its stored casing
                // and then its short name; an empty pair ends the list and running out of data
                // also ends it.
                while (endFound == false)
                {
                    try
                    {
                        // If the stream ends on the first read of a pair, the previous pair's
                        // strings are still in the variables, but endFound keeps them from being
                        // added again.
                        mapEntryLongNoDecorate = ContainerUtilities.ReadByteLengthPrefixedDWordPaddedUnicodeString(reader);
                        mapEntryLongCased = ContainerUtilities.ReadByteLengthPrefixedDWordPaddedUnicodeString(reader);
                    }
                    catch (EndOfStreamException)
                    {
                        endFound = true;
                    }

                    //  New for V1 - check for empty pair terminator!
                    if ((mapEntryLongNoDecorate == string.Empty) && (mapEntryLongCased == string.Empty))
                        endFound = true;

                    //  Old comment: If this happens anything besides end of stream, the strings were corrupt - only the
                    //  end of stream could have caused a lack of two strings.
                    //  V1 update: Only one will occur on EOF - so xor looks for bad input in that case
                    if (endFound == false)
                    {
                        // Exactly one empty string means the pair is damaged, so the read aborts
                        // and the finally block restores the earlier tables.
                        if (((mapEntryLongNoDecorate == string.Empty) || (mapEntryLongCased == string.Empty)))
                        {
                            //  Don't attempt to assert if we're already cleaning up...
                            Debug.Assert(1 == 2,
                                         "Somehow one string terminator was found in the stored names table - investigate");
                            throw new InvalidOperationException(SR.Get(SRID.NameTableCorruptStg));
                        }
                    }

                    //  Add mapping if we actually got data and didn't find the table's terminator
                    if (endFound == false)
                    {
                        // The long name is lowercased as the key with its stored casing kept in
                        // _originalNames, the short name is lowercased too, and both directions
                        // are stored so lookups and reverse lookups agree.
                        mapEntryShortName = NormalizeAndStoreNameString(mapEntryLongNoDecorate);
                        mapEntryShortNameLowered = NormalizeNameString(mapEntryLongCased);
                        _mapHashtable[mapEntryShortName] = mapEntryShortNameLowered;
                        _shortNamesInUse[mapEntryShortNameLowered] = mapEntryShortName;
                    }
                }     //  Exited on EOF or empty end mark, setup renormalized table

                initsDiscarded = false;
            }
            finally
            {
                if (initsDiscarded == true)
                {
                    _mapHashtable = hashTableStash;
                    _originalNames = origNamesTableStash;
                    _shortNamesInUse = cfNamesTableStash;
                }
                if (reader != null)
                    reader.Close();
            }
        }

        //  Flat list table structure written: WriteUnicodeString(lowercase, almost certain to be above ASCII 127 at all times),
        //      WriteUnicodeString(Original), end is {string.Empty, string.Empty}, no Int32 count 
        private void WriteFlatList(Stream tableStream)
        {
            // WriteLongNameMapTable calls this only after finding the map non-empty.
            Debug.Assert(_mapHashtable != null, "th underlying table in the name table must be present");

            BinaryWriter tableWriter = new BinaryWriter(tableStream, Encoding.Unicode);

            //  Write out the first bytes (initialDWord)
            tableWriter.Write(_initialInt32);

            //  Searching must be NS NV NS NV... followed by SS SS
            string mapName = null;
            // Each pair is written as the long name in its first casing, falling back to the
            // lowercase key, then its short name, which is the order ReadFlatList expects; pairs
            // come out in whatever order the Hashtable enumerates them.
            ICollection mapKeyCollection = _mapHashtable.Keys;
            foreach (string internalKey in mapKeyCollection)
            {
                if (_originalNames != null)
                    mapName = (string) _originalNames[internalKey];

                if (mapName == null)
                    mapName = internalKey;

                ContainerUtilities.WriteByteLengthPrefixedDWordPaddedUnicodeString(tableWriter, mapName);

                mapName = (string) _mapHashtable[internalKey];

                // Every key is expected to have a short name, so a null value means the in-memory
                // tables disagree.
                if (mapName == null)
                {
                    throw new InvalidOperationException(SR.Get(SRID.NameTableCorruptMem));
                }

                ContainerUtilities.WriteByteLengthPrefixedDWordPaddedUnicodeString(tableWriter, mapName);
            }

            //  Write empty terminator
            ContainerUtilities.WriteByteLengthPrefixedDWordPaddedUnicodeString(tableWriter, string.Empty);
            // The two empty strings form the terminator ReadFlatList looks for; no entry count is
            // written.
            ContainerUtilities.WriteByteLengthPrefixedDWordPaddedUnicodeString(tableWriter, string.Empty);

            tableWriter.Close();
        }

        //  Finds a mapping for the given name if it's exists, and then returns it if it can be found.
        //  The lookup is valid since we only return a value if we found an internal name that 
        //  corresponds to the requested external name.
        //  Null is returned if not found.
        private string FindNameMapping(string longName)
        {
            string mappedName = null;

            switch (_tableType)
            {
                case TableType.FlatList:
                    // Keys are lowercased long names, so longName must already be normalized, as
                    // GetInternalName does before calling this.
                    mappedName = (string) _mapHashtable[longName];
                    break;

                default:
                    throw new InvalidOperationException(SR.Get(SRID.InvalidTableType));
            }

            return mappedName;
        }

        //  Generates a mapping, assuming that the name does not already have one (currently obtained by
        //  calling FindNameMapping).  We then inqure as to whether the short is already in use, and if it is
        //  we try again.  Short names look like this: "\x0006\x0001time" + DateTime.Now.ToFileTime().ToString()
        //  It is believed that this kind of name should produce few or no collisions with user names
        //  since it's very unlikely a user would use exactly this sort of name in the same compound file.
        //  For increased speed, the time is looked up only once every hundred hits if a collision occurs.
        private string GenerateNameMapping(string longName)
        {
            // ToFileTime gives the current time as 100-nanosecond ticks since 1601 UTC, so the
            // numeric suffix differs between runs.
            long modifiersOnPrefix = System.DateTime.Now.ToFileTime();
            int timesTriedCurrentGeneratedTimer = 0;
            string shortName = null;

            // Each attempt tries the next tick value, so if prefix + "time" + N is taken then N +
            // 1 is tried; the counter exceeds 100 after 101 attempts, and the base is then reread
            // from the clock.
            do
            {
                //  Refresh expanded prefix every so often from current time
                if (timesTriedCurrentGeneratedTimer > LongNameManager.NumRetriesDateGeneratedShortNames)
                {
                    modifiersOnPrefix = System.DateTime.Now.ToFileTime();
                    timesTriedCurrentGeneratedTimer = 0;
                }

                //  Set up the name w/ the modifiers on the prefix so we avoid some collisions
                shortName = LongNameManager.generatedNamePrefix + "time" +
                            modifiersOnPrefix.ToString(System.Globalization.CultureInfo.InvariantCulture);

                modifiersOnPrefix++;
                timesTriedCurrentGeneratedTimer++;

            } while (ShortNameInUse(shortName));

            switch (_tableType)
            {
                case TableType.FlatList:
                    // Both directions are recorded so the new short name counts as in use for
                    // later generations and maps back in GetExternalName.
                    _mapHashtable[longName] = shortName;
                    _shortNamesInUse[shortName] = longName;
                    break;

                default:
                    throw new InvalidOperationException(SR.Get(SRID.InvalidTableType));
            }
            return shortName;
        }

        private bool ShortNameInUse(string shortName)
        {
            bool found = false;

            switch (_tableType)
            {
                case TableType.FlatList:
                    // Without the reverse table the map's values are scanned instead, which finds
                    // the same short names more slowly.
                    if (_shortNamesInUse == null)
                        found = _mapHashtable.ContainsValue(shortName);
                    else
                        found = _shortNamesInUse.ContainsKey(shortName);
                    break;

                default:
                    throw new InvalidOperationException(SR.Get(SRID.InvalidTableType));
            }

            return found;
        }

        //  Only add a string to the original names table if it's not there, and it
        //  is different from the lowercased version!
        private string NormalizeAndStoreNameString(string originalName)
        {
            string lowerCasedNameString = NormalizeNameString(originalName);

            // Only the first casing seen is kept and names already lowercase store nothing;
            // without an _originalNames table the name is just lowercased.
            if ((_originalNames != null) &&
                (lowerCasedNameString != originalName) &&
                (_originalNames.ContainsKey(lowerCasedNameString) == false))
            {
                _originalNames[lowerCasedNameString] = originalName;
            }
            return lowerCasedNameString;
        }

        //  Test if candidate name is too long as a string for a stream/storages
        //  delimiters also get pulled by this function, since the filenames would 
        //  still be apparently too "deep" I believe for a storage.
        private bool IsValidCompoundFileName(string candidateName)
        {
            // The limit is inclusive: a 31-character name passes and a 32-character one is mapped.
            return ((candidateName.Length <= LongNameManager.CompoundFileNameMaxSize)
                    && (candidateName.IndexOfAny(LongNameManager._invalidCFNameChars) == -1));
        }

        //
        //  PRIVATE MEMBER VARIABLES
        //

        //  Enumeration of table types
        private enum TableType
        {
            /// <summary>
            /// The state before any table is read or built; GetExternalName then passes names
            /// through unchanged.
            /// </summary>
            None = 0,

            //  Flat list, linear scanning, O(n) string compares, good for small tables
            FlatList = 1,

            //  A proper tree data structure with O(log(n)) lookup, for large sets
            BTree = 2,
        }

        /// <summary>
        /// Storage whose hidden name-table stream is read and written; its root's access mode also
        /// decides whether writing happens.
        /// </summary>
        private StorageInfo _associatedStorage;

        /// <summary>
        /// Version read from the stored table; it stays null until ReadLongNameMapTable finds one,
        /// and null tells WriteLongNameMapTable to write the default version instead.
        /// </summary>
        private FormatVersion _fileFormatVersion;
        private FormatVersion _defaultFormatVersion;

        /// <summary>
        /// Set by InitNameStructuresToDefault or from the low byte of the stored table's leading
        /// Int32.
        /// </summary>
        private TableType _tableType;

        //  This is basically 1 for now, but read for completeness.
        private int _initialInt32;

        /// <summary>
        /// Maps each lowercased long name to its short name.
        /// </summary>
        private Hashtable _mapHashtable;

        //  This contains the original string being used for the currently mapped
        //  version of the string (this is not important for link/unlink strings,
        //  but we note the original string with correct case here.
        private Hashtable _originalNames;

        //  This allows us to look up which originating string corresponds to a CompoundFile-unique
        //  name.  This is necessary since in some cases the external name can be shorter but not
        //  longer than the internal name. This allows us to be sure we return the right string in
        //  the event something calls one of the Internal/External name methods.
        private Hashtable _shortNamesInUse;

        //
        //  PRIVATE MEMBERS
        //

        //  Maximum length name we'll allow before we truncate and generate a substitute name
        private const int CompoundFileNameMaxSize = 31;

        //  Initialization size for hash table used to store name to name mappings.
        private const int NameTableInitSize = 20;

        //  Prefix for generated names which indicates it was a generated name.
        //  This must be a prefix which is not otherwise a part of a valid name
        //  Must contain an illegal character so that the LongNameManager will 
        //  treat names with this prefix as short names
        private const string generatedNamePrefix = "\x0006" + "\x0001";

        //  The default version string for a current NameTable, this delimits the version
        //  of the structure in the file itself - both for read and write.
        private const string _defaultFormatVersionString = "NM";
        /// <summary>
        /// Version 1.0 is used to check whether a stored table is readable and updatable, and it is
        /// also the version written.
        /// </summary>
        private static VersionTuple _defaultFormatVersionTuple = new VersionTuple(1, 0);

        //  Number of retries made under load when generating a short name based on the time.
        //  This is to provide anti-collision "escalation" - only if you try to generate quite
        //  alot of names quickly is this likely to happen.
        private const int NumRetriesDateGeneratedShortNames = 100;

        //  Characters we are quite sure are unsupported for stream/storage names
        private static char[] _invalidCFNameChars = new char[] {':', '/', '!', '\\'};
    }
}
