/*
 * Keeps a container's list of signature-to-processor entries in memory and persists the list as
 * one stream. Load reads the stream once, when Add, Remove, Find or GetEnumerator first need the
 * entries. It checks a header length, a bounded entry count and each record's self-declared
 * length. Add and Remove edit the list and set a dirty flag, and Flush rewrites the whole stream
 * when that flag or its force argument is set. Positions matter to callers: Add returns the
 * entry's index, and Remove keeps later entries in place by blanking a Guid instead of deleting
 * the entry.
 */
namespace MS.Internal.CompoundFile
{
    using System;
    using System.IO;
    using System.IO.CompoundFile;
    using System.Collections;
    using System.Text;
    using System.Windows; // SRID
    using System.Runtime.Serialization;

    internal class SigAssemblyMap
    {
        /// <summary>
        /// Supplied by the manager. A read-only map opens its stream for reading and refuses Flush.
        /// </summary>
        private bool _readOnly = false;

        internal SigAssemblyMap(StorageRoot storageRoot, string streamPath, bool readOnly)
        {
            _readOnly = readOnly;
            root = storageRoot;
            path = streamPath;
            // A new map starts clean, so Flush without force writes nothing until Add or Remove
            // changes it.
            dirty = false;
        }

        internal int Add(SigAssemblyMapEntry samEntry, bool replaceDuplicates)
        {
            Load();

            // With replaceDuplicates false, a second entry for one Guid throws; with true, it
            // overwrites in place and keeps the index. A new entry goes at the end, so its index
            // is the old Count: in a map of three entries the next Add returns 3.
            int match = Find(samEntry.SigGuid);
            if (match != -1)
            {
                if (replaceDuplicates == false)
                {
                    throw new InvalidOperationException(SR.Get(SRID.DuplicateSigAssemblyMapEntry));
                }
                entries[match] = samEntry;
                dirty = true;
                return match;
            }
            else
            {
                dirty = true;
                int entry = entries.Add(samEntry);
                return entry;
            }
        }

        // If we are removing the last entry, then we can delete it immediately
        // otherwise we set the Guid to empty to nullify the string and save space
        //
        internal void Remove(Guid sigGuid)
        {
            Load();
            if (entries != null)
            {
                // Searches from the end and stops at the first match found there.
                int entriesToCheck = entries.Count;
                while (--entriesToCheck >= 0)
                {
                    if (((SigAssemblyMapEntry)entries[entriesToCheck]).SigGuid.Equals(sigGuid))
                    {
                        // Only the final entry is actually removed, because removing an earlier
                        // one would shift the indexes that stored references point at. Removing
                        // the second of three entries leaves three entries with the middle Guid
                        // blanked, while removing the third leaves two.
                        if (entriesToCheck == entries.Count - 1)
                        {
                            entries.RemoveAt(entriesToCheck);
                        }
                        else
                        {
                            ((SigAssemblyMapEntry)entries[entriesToCheck]).SigGuid = Guid.Empty;
                        }
                        dirty = true;
                        break;
                    }
                }
            }
        }

        internal IEnumerator GetEnumerator()
        {
            Load();
            // Blanked entries are included; EnsureSignatures skips entries whose Guid is empty.
            return entries.GetEnumerator();
        }

        internal int Find(Guid sigGuid)
        {
            // A linear scan that returns the index of the first entry with this Guid, or -1 when
            // there is none.
            Load();
            if( entries != null )
            {
                int entryCount = 0;
                foreach( SigAssemblyMapEntry samEntry in entries )
                {
                    if( samEntry.SigGuid == sigGuid )
                    {
                        return entryCount;
                    }
                    ++entryCount;
                }
            }
            return -1;
        }

        internal void Load()
        {
            // Loads only once. Later calls return immediately, so in-memory edits are never
            // overwritten by reading the stream again.
            if (entries != null)
            {
                return;
            }

            StreamInfo mapStreamInfo = new StreamInfo(root, path);
            BinaryReader mapBinaryReader;
            if (mapStreamInfo.Exists)
            {
                using Stream mapStream = mapStreamInfo.Open(
                    FileMode.Open,
                    _readOnly ? FileAccess.Read : FileAccess.ReadWrite);

                // Open the stream with the Unicode encoding to catch any encoding problems.
                mapBinaryReader = new BinaryReader(mapStream, Encoding.Unicode);

                // Only version 1.0 supported so we'll skip the version check
                int counted = mapBinaryReader.ReadInt32();
                // The first Int32 is the header length, which Flush writes as two Int32 sizes. Any
                // other value is treated as corruption.
                if (counted != (ContainerUtilities.Int32Size * 2))
                {
                    throw new SerializationException(SR.Get(SRID.SignatureAssemblyMapCorrupt));
                }
                int entryCount = mapBinaryReader.ReadInt32();

                // Every record holds at least its length, its Guid and its processor type,
                // so the count can never exceed what the remaining stream could contain.
                long remainingBytes = mapStream.Length - mapStream.Position;
                // If Int32Size is 4, each record needs at least 16 + 8 = 24 bytes, so 240 bytes
                // left after the header allow at most 10 entries. A negative or larger count fails
                // before it is used as the list capacity.
                if (entryCount < 0 ||
                    entryCount > remainingBytes / (DigitalSignatureManager.GuidSize + (ContainerUtilities.Int32Size * 2)))
                {
                    throw new SerializationException(SR.Get(SRID.SignatureAssemblyMapCorrupt));
                }

                entries = new ArrayList(entryCount);
                while (--entryCount >= 0)
                {
                    // Each record starts with its own total length, which counts this length
                    // field. Every field read below is subtracted from it.
                    int validBytes = mapBinaryReader.ReadInt32();
                    validBytes -= ContainerUtilities.Int32Size;
                    Guid samEntryGuid = new Guid(mapBinaryReader.ReadBytes(DigitalSignatureManager.GuidSize));
                    validBytes -= DigitalSignatureManager.GuidSize;
                    // The processor type is read as a raw Int32 and cast, so it is not checked
                    // against the enum here.
                    DigitalSignatureManager.SignatureProcessorNameType serializationProcessorType = (DigitalSignatureManager.SignatureProcessorNameType)mapBinaryReader.ReadInt32();
                    validBytes -= ContainerUtilities.Int32Size;
                    int stringLength;
                    // stringLength is what the helper reports for the name, and it is subtracted
                    // like the fixed fields.
                    string serializationProcessorName = ContainerUtilities.ReadByteLengthPrefixedDWordPaddedUnicodeString(mapBinaryReader, out stringLength);
                    validBytes -= stringLength;
                    // This length should always be zero since we just finished reading the
                    // last value in the record.
                    if (validBytes != 0)
                    {
                        throw new SerializationException(SR.Get(SRID.SignatureAssemblyMapCorrupt));
                    }
                    // Entries are added in stream order, so their indexes match what Add returned
                    // when the map was last written.
                    entries.Add(new SigAssemblyMapEntry(
                                        samEntryGuid,
                                        serializationProcessorType,
                                        serializationProcessorName
                                        ));
                }
            }

            // If no map stream was found, start with an empty collection
            if (entries == null)
            {
                // A missing stream gives an empty, loaded list, so Load never looks for the stream
                // again.
                entries = new ArrayList(0);
            }
        }

        //
        // A count, followed by the entries in dword-length-prefixed Unicode
        // padded-to-dword format.
        //
        internal void Flush(bool force)
        {
            if (_readOnly)
            {
                // A read-only map throws here even when nothing has changed.
                throw new InvalidOperationException(SR.Get(SRID.CannotFlushReadOnlyFile));
            }

            if (dirty == true || force == true)
            {
                StreamInfo mapStreamInfo = new StreamInfo(root, path);

                // FileMode.Create truncates, so the stream is rewritten from scratch with every
                // current entry, blanked ones included.
                Stream mapStream = mapStreamInfo.Open(
                        FileMode.Create,
                        FileAccess.ReadWrite);

                // Open the stream with the Unicode encoding to catch any encoding problems.
                BinaryWriter mapBinaryWriter = new BinaryWriter(mapStream, Encoding.Unicode);

                // Defaults of v1.0
                mapBinaryWriter.Write(ContainerUtilities.Int32Size * 2);

                if (entries == null)
                {
                    // When Load has never run, an empty map is written with a count of 0.
                    mapBinaryWriter.Write(0);
                }
                else
                {
                    mapBinaryWriter.Write(entries.Count);
                    foreach (SigAssemblyMapEntry samEntry in entries)
                    {
                        // The record length counts its own length field, the Guid, the type field
                        // and the value the helper returns for the name, matching the subtractions
                        // in Load.
                        int validBytes = DigitalSignatureManager.GuidSize + (ContainerUtilities.Int32Size * 2) + ContainerUtilities.WriteByteLengthPrefixedDWordPaddedUnicodeString(null, samEntry.ProcessorName);
                        mapBinaryWriter.Write(validBytes);
                        mapBinaryWriter.Write(samEntry.SigGuid.ToByteArray());
                        mapBinaryWriter.Write((int)samEntry.ProcessorType);
                        ContainerUtilities.WriteByteLengthPrefixedDWordPaddedUnicodeString(mapBinaryWriter, samEntry.ProcessorName);
                    }
                }
                mapBinaryWriter.Flush();
                // Closing the BinaryWriter also closes mapStream.
                mapBinaryWriter.Close();
            }
            // Also cleared when nothing was written, since in that case nothing needed writing.
            dirty = false;
        }

        #region Data Members
            /// <summary>
            /// Null until Load runs.
            /// </summary>
            private ArrayList entries;
            private StorageRoot root;
            private string path;
            /// <summary>
            /// Set by Add and Remove and cleared by Flush.
            /// </summary>
            private bool dirty;
        #endregion
    }
}
