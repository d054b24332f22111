/*
 * Keeps, for each signature Guid, an ordered list of references to container parts, and saves or
 * loads that map as one binary stream at a fixed path under a storage root. Add and Remove set the
 * dirty flag, and Flush rewrites the whole stream when the map is dirty or the flush is forced.
 * GetEnumerator loads from storage only while the map is empty and unchanged, and Load rebuilds the lists
 * through Add. The stream holds a header of two Int32s, the header size and the record count,
 * followed by one length-prefixed record per reference: the serialized reference, then the
 * signature Guid bytes.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Specialized;
using System.IO.CompoundFile;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Permissions;
using System.CodeDom.Compiler;
using System.Windows;

namespace MS.Internal.CompoundFile
{
    /// <summary>
    /// Encapsulates reference signature map functionality
    /// </summary>
    internal class ReferenceSignatureMap
    {
        private StorageRoot root;
        private string path;                    // path to where the signatures are stored
        /// <summary>
        /// Set by Add and Remove, and therefore by Load, and cleared only at the end of Flush;
        /// Flush skips writing while it is false unless forced.
        /// </summary>
        private bool dirty;
        /// <summary>
        /// Selects read-only access in Load and makes Flush throw.
        /// </summary>
        private bool _readOnly;

        // mapping Guid type to IList of CompoundFileFeferences
        private HybridDictionary refSigDictionary;

        // storageRoot - storage root to use for streams created On the package
        // streamPath - stream to use for signature object
        internal ReferenceSignatureMap(StorageRoot storageRoot, string streamPath, bool readOnly)
        {
            _readOnly = readOnly;
            root = storageRoot;
            path = streamPath;
            refSigDictionary = new HybridDictionary();
            dirty = false;
        }

        // returns the index of the added reference within the signature's list
        internal int Add(Guid sigGuid, CompoundFileReference reference)
        {
            // check if there is already entries for this signature guid
            ArrayList refList = (ArrayList)refSigDictionary[sigGuid];

            // A Guid's list is created with its first reference, so every key maps to a list
            // holding at least one reference.
            if (refList == null)
            {
                // initialize new sublist of references for the specified signature
                refList = new ArrayList(8);
                refSigDictionary.Add(sigGuid, refList);
            }

            dirty = true;
            // The returned index is the reference's position in that Guid's list; duplicates are
            // not checked and are stored again.
            return refList.Add(reference);
        }

        internal void Remove(Guid sigGuid)
        {
            // Removing an unknown Guid leaves the map unchanged but still marks it dirty.
            refSigDictionary.Remove(sigGuid);
            dirty = true;
        }

        internal IEnumerator GetEnumerator(Guid sigGuid)
        {
            // check if we need to load the data
            if (refSigDictionary.Count == 0 && !dirty)
            {
                // An empty map that nothing has changed is taken to mean not yet loaded, so while
                // it stays so each call reads the stream again; a map emptied by Remove is kept.
                Load();
            }

            ArrayList refList = (ArrayList)refSigDictionary[sigGuid];

            // if the refList is null we will need to return an empty enumerator
            if (refList == null)
            {
                // An unknown Guid gives an empty enumerator rather than null.
                refList = new ArrayList(0);
            }
            return refList.GetEnumerator();
        }

        internal void Load()
        {
            // A missing stream leaves the map as it is, with no error.
            StreamInfo si = new StreamInfo(root, path);

            // don't do anything if the reference map doesn't yet exist
            if (si.Exists)
            {
                // A read-only map opens the stream with read access only.
                using Stream stream = si.Open(FileMode.Open, (_readOnly ? FileAccess.Read : FileAccess.ReadWrite));
                BinaryReader reader = new BinaryReader(stream, System.Text.Encoding.Unicode);

                // The first Int32 must equal the header size of two Int32s, as Flush writes it;
                // the next Int32 is the number of records, one per reference rather than one per
                // signature.
                int signatureLength = reader.ReadInt32();

                // read length of the signature should not include itself
                if (signatureLength == ContainerUtilities.Int32Size * 2)
                {
                    int children = reader.ReadInt32();
                    while (children-- > 0)
                    {
                        // Each record length counts its own Int32 prefix, the reference bytes and
                        // the Guid bytes, so after all three are subtracted it must come to zero.
                        int recordLen = reader.ReadInt32();

                        // Remove length of the recordLen element size so it doesn't confuse us
                        recordLen -= ContainerUtilities.Int32Size;

                        // load the reference
                        int loadedLength;
                        // The reference is read directly from the stream that follows the record
                        // length, and loadedLength reports how many bytes it consumed.
                        CompoundFileReferenceCollection cfrs =
                            CompoundFileReference.Load(stream, out loadedLength);

                        // update the remaining length for the record
                        recordLen -= loadedLength;
                        Guid sigGuid = new Guid(reader.ReadBytes(DigitalSignatureManager.GuidSize));

                        // Update remaining count
                        recordLen -= DigitalSignatureManager.GuidSize;

                        // make sure that the length is fully processed
                        if (recordLen != 0)
                            throw new SerializationException(SR.Get(SRID.ReferenceSignatureMapCorrupt));

                        // Each loaded reference goes through Add, which also marks the map dirty.
                        foreach (CompoundFileReference cfr in cfrs)
                        {
                            Add(sigGuid, cfr);
                        }
                    }
                }
                else
                    throw new SerializationException(SR.Get(SRID.ReferenceSignatureMapCorrupt));
            }

            return;
        }

        // returns the total count of all references for all signatures in the map
        internal int RefCount()
        {
            // Counts references across all signatures; Flush writes this as the record count,
            // since each reference gets its own record.
            int count = 0;
            foreach (DictionaryEntry de in refSigDictionary)
            {
                ArrayList refList = (ArrayList)de.Value;
                count += refList.Count;
            }
            return count;
        }

        internal void Flush(bool force)
        {
            // A read-only map throws even when there is nothing to write.
            if (_readOnly)
            {
                throw new InvalidOperationException(SR.Get(SRID.CannotFlushReadOnlyFile));
            }

            if (dirty || force)
            {
                // flush the data out to the underlying stream
                StreamInfo si = new StreamInfo(root, path);

                // FileMode.Create replaces the whole stream, so the records of every signature are
                // rewritten on each flush.
                Stream stream = si.Open(FileMode.Create, FileAccess.ReadWrite);
                BinaryWriter writer = new BinaryWriter(stream, System.Text.Encoding.Unicode);

                // write size of recordLen + count of all reference signature sublists recordLens
                writer.Write(ContainerUtilities.Int32Size * 2);   // large enough for size + count

                // save count of total reference list recordLens
                writer.Write(RefCount());

                // loop through the signature Guid keys in the map
                foreach (DictionaryEntry de in refSigDictionary)
                {
                    Guid sigGuid = (Guid)de.Key;
                    ArrayList refList = (ArrayList)de.Value;

                    // loop through each reference for the signature
                    foreach (CompoundFileReference cfr in refList)
                    {
                        // calculate reflen for the current reference
                        int refLen = ContainerUtilities.Int32Size;
                        // The first Save, passed null, supplies the reference's size for the
                        // length prefix before anything is written; a reference that saves as 40
                        // bytes gives refLen = Int32Size + 40 + GuidSize. The second Save writes
                        // the reference, and its result must match or the check below throws.
                        refLen += CompoundFileReference.Save(cfr, null);
                        refLen += DigitalSignatureManager.GuidSize;

                        // Save the reference record length
                        writer.Write(refLen);

                        // Remove the recordLen itself from the current length
                        refLen -= ContainerUtilities.Int32Size;

                        // save the reference record by passing in a stream
                        refLen -= CompoundFileReference.Save(cfr, stream);

                        // write the signature Guid
                        writer.Write(sigGuid.ToByteArray());

                        // Remove the signature Guid the current size
                        refLen -= DigitalSignatureManager.GuidSize;

                        // make sure that the length is fully processed
                        if (refLen != 0) throw new SerializationException();
                    }
                }

                // The writer is flushed and closed before the dirty flag is cleared.
                writer.Flush();
                writer.Close();
            }
            // Also reached when nothing was written, in which case the flag was already false.
            dirty = false;
        }
    }
}
