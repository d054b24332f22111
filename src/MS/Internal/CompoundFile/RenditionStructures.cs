/*
 * Reads and writes a list of alternate renditions, each with an ID, a MIME type, an optional
 * display name, a reference to its first stream and a flat list of further container references.
 * RenditionList.Write emits a format-version header, then a length, a count and each
 * RenditionEntry in turn. The stream constructor reads the same layout back through
 * RenditionEntry.Create. Both Write methods run twice per real write: first with a null stream to
 * compute the length prefix, then for real, so the size-only pass must give the same total as the
 * bytes actually written. The readers subtract each field's size from the declared length and
 * reject the data unless the result is exactly zero.
 */
using System;
using System.IO;
using System.IO.CompoundFile;
using System.Text;
using System.Collections;
using System.Runtime.Serialization;
using System.Windows;

namespace MS.Internal.CompoundFile
{
    internal class RenditionList : System.Collections.IEnumerable
    {
        /// <summary>
        /// Identity and version stamped into the header that Write emits before the list data.
        /// </summary>
        private static readonly string renditionFeatureID = "Microsoft.Container.Rendition";
        private static readonly VersionTuple versionTuple = new VersionTuple(1, 0);

        /// <summary>
        /// Null until the first entry is added or read, and set back to null by
        /// RemoveAllRenditionEntries; every member that reads it checks for null first.
        /// </summary>
        private ArrayList renditions;   // list of RenditionEntry structures

        /// <summary>
        /// Constructs an empty RenditionList instance.
        /// </summary>
        internal RenditionList()
        {
        }
        /// <summary>
        /// Deserializes RenditionList data from a stream
        /// </summary>
        internal RenditionList(Stream stream)
        {
            int remainingLen;
            int renditionCount;
            BinaryReader br = new BinaryReader(stream, System.Text.Encoding.Unicode);

            FormatVersion.Read(stream);

            // The length counts its own four bytes, the count field and every entry, but not the
            // format-version header read above; for an empty list it is 8, and 8 - 4 - 4 leaves 0.
            remainingLen = br.ReadInt32();
            remainingLen -= ContainerUtilities.Int32Size;
            renditionCount = br.ReadInt32();
            remainingLen -= ContainerUtilities.Int32Size;

            // should not have empty lists
            if (renditionCount > 0)
            {
                // With a count of zero or less no entry is read and renditions stays null, so only
                // the length check below validates the data.
                renditions = new ArrayList();
                do
                {
                    int renditionBytesRead;
                    // Create reports the entry's declared length, which already includes the
                    // entry's own length field, and leaves the stream at the start of the next
                    // entry.
                    renditions.Add(RenditionEntry.Create(stream, out renditionBytesRead));

                    remainingLen -= renditionBytesRead;
                } while (--renditionCount > 0); // read until we consume them all
            }
            // A leftover or overshoot means the declared length disagrees with the fields read;
            // for example, a length of 20 with zero entries leaves 20 - 4 - 4 = 12 and is
            // rejected.
            if (remainingLen != 0)
            {
                throw new SerializationException(
                    SR.Get(SRID.UnknownRenditionListFormat));
            }
        }

        /// <summary>
        /// Returns an enumerator for container branch.
        /// </summary>
        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            if (renditions == null)
            {
                return new ArrayList().GetEnumerator();
            }
            // Entries come out in list order: stream order for a list that was read, insertion
            // order otherwise, with replaced entries keeping their slot.
            return renditions.GetEnumerator();
        }

        /// <summary>
        /// populates list with rendition data
        /// </summary>
        internal void AddRenditionEntry(RenditionEntry renditionEntry, bool replace)
        {
            // With no list yet there can be no duplicate, so the scan is skipped and the entry is
            // simply appended.
            if (renditions == null)
            {
                renditions = new ArrayList(4);
            }
            else
            {

               for (int i=0; i < renditions.Count;i++)
               {
                   // Entries are keyed by RenditionID; a match either throws or, with replace set,
                   // is overwritten in place, so the entry keeps its position.
                   if (renditionEntry.RenditionID == (renditions[i] as RenditionEntry).RenditionID)
                   {
                       if (!replace)
                       {
                            throw new ArgumentException(SR.Get(SRID.DuplicateRenditionEntry));
                       }
                       renditions[i] = renditionEntry;
                       return;
                   }
               }
            }
            // Reached only when no entry shares the ID, so new entries always go to the end.
            renditions.Add(renditionEntry);
        }
        
        /// <summary>
        /// Attempt to remove rendition entry.
        /// </summary>
        internal void RemoveRenditionEntry(string renditionID)
        {
            if (renditions != null)
            {
               // Only the first entry with this ID is removed; an unknown ID or a null list is
               // ignored without error.
               for (int i=0; i < renditions.Count;i++)
               {
                   if ((renditions[i] as RenditionEntry).RenditionID == renditionID)
                   {
                       renditions.RemoveAt(i);
                       break;
                   }
               }
            }
        }

        /// <summary>
        /// Clears all references from list.  Recovers storage space for all data.
        /// </summary>
        internal int RemoveAllRenditionEntries()
        {
            // Returns how many entries were dropped, or 0 if the list was already null.
            int count = 0;
            if(renditions != null)
            {
                count = renditions.Count; 
                renditions = null; // release all lists for storage space recovery
            }
            return count;
        }
          
        /// <summary>
        /// Saves this structure info to provided stream
        /// If stream is null, it will do nothing but return the total size of structure.
        /// Size returned includes inter-entry padding, and are multiples of Int32Size
        /// </summary>
        /// <returns>TotalSizeWritten</returns>
        internal int Write(Stream s) // integer return writes to stream
        {
            int bytesWritten = 0;
            BinaryWriter bw = null;

            // With a null stream nothing is written, but each step still adds its size; this is
            // how the nested Write(null) below produces the length prefix.
            if (s != null)
            {
                bw = new BinaryWriter(s, System.Text.Encoding.Unicode);
                // The header goes out before the length and is not added to bytesWritten, so the
                // return value covers only the length, count and entries.
                FormatVersion fv = new FormatVersion (renditionFeatureID, versionTuple);
                fv.Write(s);
                // Write the remaining data length at the beginning.  
                bw.Write(Write(null)); // get full write length
            }
            // Counts the length field itself, matching the reader, which subtracts it first.
            bytesWritten += ContainerUtilities.Int32Size;

            // write rendition count
            if(s != null)
            {
                // A null list is written as a count of 0.
                int count = 0;
                if(renditions != null)
                {
                    count = renditions.Count;
                }
                bw.Write(count);
            }
            bytesWritten += ContainerUtilities.Int32Size;


            // write rendition enties, if necessary
            if (renditions != null)
            {
                for (int i = 0; i < renditions.Count; i++)
                {
                    // Each entry runs its own two-pass length computation and returns its padded
                    // size, which the size-only pass sums into this list's length.
                    bytesWritten += ((RenditionEntry)renditions[i]).Write(s);
                }
            }
            return bytesWritten;
        }

    }

    /// <summary>
    /// Structure to hold the name and location of an alternative rendition of a parent container stream. 
    /// This is serialized in a container's SystemState.
    /// </summary>    
    internal class RenditionEntry
    {
        /// <summary>
        /// Set only by a constructor or by Create; there is no setter, so the ID that serves as the
        /// list key cannot change afterwards.
        /// </summary>
        string renditionID;
        string mimeType;
        string descriptiveName;
        /// <summary>
        /// Flat list of CompoundFileReference objects; null until first needed, and set back to
        /// null by RemoveAllReferences.
        /// </summary>
        ArrayList referenceList;
       
        CompoundFileStreamReference startStream;
        /// <summary>
        /// Wrapper handed out by ReferenceCollection and reused until an add or remove invalidates
        /// it.
        /// </summary>
        CompoundFileReferenceCollection _returnedCollection;

        internal string RenditionID { get { return renditionID; } }
        internal string MimeType 
        {
            get
            {
                // A null MIME type reads as empty, but Write still rejects it, so a MIME type must
                // be set before saving.
                if (mimeType == null)
                {
                    return String.Empty;
                }
                return mimeType;
            }
            set
            {
                // Unlike DescriptiveName, both null and empty are refused here, matching Create,
                // which rejects an empty MIME type.
                if (value == null)
                {
                    throw new ArgumentNullException("MimeType");
                }
                if (value.Length == 0)
                {
                    throw new ArgumentException(SR.Get(SRID.EmptyMimeType), "MimeType");
                }
                mimeType = value;
            }
        }
        internal string DescriptiveName 
        {
            get
            {
                if (descriptiveName == null)
                {
                    return String.Empty;
                }
                return descriptiveName;
            }
            set
            {
                // Null is accepted; the getter turns it into an empty string.
                descriptiveName = value;
            }
        }
        internal CompoundFileStreamReference PathToFirstStream 
        {
            // Must be non-null before Write; RemoveReference and RemoveAllReferences can clear it.
            get { return startStream; }
            set { startStream = value; }
        }
        internal CompoundFileReferenceCollection ReferenceCollection
        {
            get
            {
                // Creating the backing list first gives the wrapper a live list, even on an entry
                // that has no references yet.
                if (referenceList == null)
                {
                    referenceList = new ArrayList(4);
                }
                if (_returnedCollection == null)
                {
                    _returnedCollection = 
                        new CompoundFileReferenceCollection(referenceList, true);
                }
                return _returnedCollection;
            }
        }


        /// <summary>
        /// Used only by Create, which fills the fields from the stream.
        /// </summary>
        private RenditionEntry() {}
        internal RenditionEntry(string rendID)
        {
            renditionID = rendID;
        }

        /// <summary>
        /// This function is a factory type of function.  It will create an instance of the 
        /// RenditionEntry from a stream.  It will assume the stream is pointing to the location
        /// of the length data.  Upon return, the stream points to the start of the next 
        /// RenditionEntry structure in the stream.
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="len"></param>
        internal static RenditionEntry Create(Stream stream, out int len)
        {
            RenditionEntry re = new RenditionEntry();
            
            len = 0;
            // need to know to BinaryReader's decoder algorithm to read nd properly write.
            BinaryReader br = new BinaryReader(stream, System.Text.Encoding.Unicode);
            int remainingLen = br.ReadInt32();
            // The caller subtracts this declared length, not the bytes actually consumed; the
            // final check in this method ensures the two agree.
            len = remainingLen; // full length in bytes of this structure, padded.
            remainingLen -= ContainerUtilities.Int32Size;

            int byteReadLength;

            // RenditionID
            re.renditionID = 
                ContainerUtilities.ReadByteLengthPrefixedDWordPaddedUnicodeString(br, out byteReadLength);

            // An empty ID is refused because RenditionList keys its entries by it.
            if (re.renditionID.Length == 0)
            {
                throw new SerializationException(
                    SR.Get(SRID.ZeroLengthRenditionID));
            }
            remainingLen -= byteReadLength;

            // MimeType
            re.mimeType = 
                ContainerUtilities.ReadByteLengthPrefixedDWordPaddedUnicodeString(br, out byteReadLength);

            if (re.mimeType.Length <= 0)
            {
                throw new SerializationException(
                    SR.Get(SRID.ZeroLengthMimeType));
            }
            remainingLen -= byteReadLength;

            // DescriptiveName
            re.descriptiveName =
                ContainerUtilities.ReadByteLengthPrefixedDWordPaddedUnicodeString(br, out byteReadLength);
            // An empty DescriptiveName is valid, so no check follows.
            remainingLen -= byteReadLength;

            // Start stream must be a Stream reference type, not a collection type.
            CompoundFileReference startStreamReference = CompoundFileReference.LoadSingleReference(stream, out byteReadLength);
            remainingLen -= byteReadLength;

            // A collection reference is refused here; only a single stream reference can name the
            // first stream.
            if (startStreamReference as CompoundFileStreamReference == null)
            {
                throw new SerializationException(
                    SR.Get(SRID.UnknownStartStreamFormat));
            }

            re.startStream = (CompoundFileStreamReference) startStreamReference;
                
            // next is list of CompundFileReferences, one for each grant.

            // find out how many to read
            int listCount = br.ReadInt32();
            // The count is the number of Load calls to make, not the number of references that end
            // up in the list.
            remainingLen -= ContainerUtilities.Int32Size;

            // should never have an empty rendition list
            if (listCount <= 0)
            {
                throw new SerializationException(
                    SR.Get(SRID.UnknownRenditionListFormat));
            }

            // we know there's at least one item, create the collection
            re.referenceList = new ArrayList();
                
            // read each entry in the list
            while(listCount > 0)
            {
                 // Each Load returns a collection whose members are appended to one flat list; a
                 // count of 2 whose loads return 1 and 3 references yields 4 entries.
                 CompoundFileReferenceCollection refCollection = 
                     CompoundFileReference.Load(stream, out byteReadLength);
                            
                remainingLen -= byteReadLength;

                // add each item to the list
                // this will extract the list created by each successive call
                // and spread it out into a single list (nontree) structure.
                foreach(CompoundFileReference grant in refCollection)
                {
                    re.referenceList.Add(grant);
                }           
                listCount--;
            }

            // check to see if all bytes were read in
            if (remainingLen != 0)
            {
                // Reached when the fields read do not add up to the declared length, for example
                // when trailing bytes follow the last reference.
                throw new SerializationException(
                    SR.Get(SRID.UnknownRenditionListFormat));
            }
                
            return re;
        }

        /// <summary>
        /// Associates a reference with this entry object.
        /// </summary>
        /// <param name="containerRef"></param>
        internal void AddReference(CompoundFileReference containerRef)
        {
            if (referenceList == null)
            {
               referenceList = new ArrayList(4);
            }
            // Duplicates are allowed; any handed-out collection is then invalidated so that the
            // next ReferenceCollection read builds a new wrapper.
            referenceList.Add(containerRef);
            this.InvalidateAllCollections();
        }

        /// <summary>
        /// Attempts to find a matching reference, removes it if found.
        /// </summary>
        /// <param name="containerRef"></param>
        internal void RemoveReference(CompoundFileReference containerRef)
        {
            if (referenceList == null || referenceList.Count == 0)
            {
                return;
            }

            for (int i = 0; i < referenceList.Count; i++)
            {
                // Matching uses Equals, and only the first match is removed.
                if (containerRef.Equals((CompoundFileReference)referenceList[i]))
                {
                    // Removing a reference that equals the start stream also clears
                    // PathToFirstStream, so Write throws until a new start stream is set.
                    if (startStream != null && 
                        containerRef.Equals(startStream))
                    {
                        startStream = null;
                    }
                    referenceList.RemoveAt(i);
                    this.InvalidateAllCollections();
                    break;
                }
            }
        }

        /// <summary>
        /// Clears all references from rendition entry.  Recovers storage space for all data.
        /// </summary>
        internal int RemoveAllReferences()
        {
            // Returns the number of references dropped; the start stream is cleared even when the
            // list was already null, so Write throws until PathToFirstStream is set again.
            int count = 0;
            if (referenceList != null)
            {
                count = referenceList.Count;
                this.InvalidateAllCollections();
            }
            // release connections for storage space recovery and eliminate dangling reference.
            referenceList = null;
            startStream = null;
            return count;
        }

        /// <summary>
        /// Saves this structure info to provided stream
        /// If stream is null, it will do nothing but return the total size of structure.
        /// Size returned includes inter-entry padding, and are multiples of Int32Size
        /// </summary>
        /// <returns>TotalSizeWritten</returns>
        internal int Write(Stream stream) // integer return writes to stream
        {
            int bytesWritten = 0;
            BinaryWriter bw = null;

            // All checks run before anything is written, so a failed check leaves the stream
            // untouched; the nested Write(null) repeats them with the same outcome.
            if (startStream == null)
            {
                throw new System.InvalidOperationException(SR.Get(SRID.MissingStartStream));
            }
            if (renditionID == null || renditionID.Length == 0)
            {
                throw new System.InvalidOperationException(SR.Get(SRID.MissingRenditionID));
            }
            if (mimeType == null || mimeType.Length == 0)
            {
                throw new System.InvalidOperationException(SR.Get(SRID.MissingMimeType));
            }

            if (stream != null)
            {
                bw = new BinaryWriter(stream, System.Text.Encoding.Unicode); // encoding is important
                // Write the remaining data length at the beginning.  
                bw.Write(Write(null)); // get full write length
            }

            // The length includes its own four bytes, matching Create, which subtracts them first.
            bytesWritten += ContainerUtilities.Int32Size; // this is the section length indicator

            // write renditionID
            bytesWritten += ContainerUtilities.WriteByteLengthPrefixedDWordPaddedUnicodeString(bw, renditionID);
           
            // write MimeType
            bytesWritten += ContainerUtilities.WriteByteLengthPrefixedDWordPaddedUnicodeString(bw, mimeType);

            // empty strings are valid for DescriptiveName
            bytesWritten += ContainerUtilities.WriteByteLengthPrefixedDWordPaddedUnicodeString(bw, descriptiveName);

            // Start stream must be a Stream reference, not a collection.
            bytesWritten += CompoundFileReference.Save(startStream, stream);

            // before writing referencelist, pre-write the count of items in the collection.
            // This is required to make sure each item is serialized separately on the 
            // input size.
            int count = 0;
            if (referenceList != null)
            {
                count = referenceList.Count;
            }
            // write count
            if (stream != null)
            {
                bw.Write(count);
            }
            bytesWritten += ContainerUtilities.Int32Size;

            // write each reference, if necessary
            if (referenceList != null)
            {
                System.Collections.IEnumerator e = referenceList.GetEnumerator();
                while (e.MoveNext())
                {
                    CompoundFileReference grantContainerRef = (CompoundFileReference)e.Current;
                    // Each reference is saved separately, so on reading each one is one of the
                    // Load calls counted by the value written above.
                    bytesWritten += CompoundFileReference.Save(grantContainerRef, stream);
                }
            }
            return bytesWritten;
        }

        /// <summary>
        /// Called from REFERENCE methods that add/remove an item.
        /// This allows rendition entries to track when their collections
        /// have become "dirty" and need update.
        /// </summary>
        private void InvalidateAllCollections()
        {
            // Marks the handed-out wrapper as stale and drops the cache, so the next
            // ReferenceCollection read creates a new wrapper over the same list.
            if (_returnedCollection != null)
            {
                _returnedCollection.Invalidate();
                _returnedCollection = null;
            }
        }

        /// <summary>
        /// The new entry gets its own list, but its start stream and references are the same
        /// objects this entry holds.
        /// </summary>
        public RenditionEntry Clone()
        {
            RenditionEntry re = new RenditionEntry(String.Copy(renditionID));
            if (descriptiveName != null)
            {
                re.DescriptiveName = this.DescriptiveName;
            }
            // Null fields are skipped so that the MIME type setter, which refuses null, is never
            // called with one.
            if (mimeType != null)
            {
                re.MimeType = this.MimeType; // property has validation
            }
            if (null != startStream)
            {
                re.PathToFirstStream = this.PathToFirstStream;
            }
            if (referenceList != null)
            {
                foreach (CompoundFileReference fr in referenceList)
                {
                    re.AddReference(fr);
                }
            }
            return re;
        }
    
    }
}
