/*
 * Reads one entry of an indexed stream from a seekable stream the caller supplies, without a
 * storage root. The constructor stores the stream and index in the base class's fields, then Reset
 * calls SeekToIndexEntry. That method checks the header, skips the entries before the index by
 * their size fields, and leaves the stream on the chosen entry's leading Int32. The inherited Read
 * then returns that entry's bytes, size field included.
 */
using System;
using System.IO;
using System.IO.CompoundFile;
using System.Runtime.Serialization;
using System.Text;
using System.Windows;
using MS.Internal.CompoundFile;

namespace MS.Internal.CompoundFile
{
    internal sealed class SubStreamIndexReferenceStream : SubStreamReferenceStream
    {
        #region Private Fields

        private int _index;

        #endregion Private Fields

        internal SubStreamIndexReferenceStream(Stream inStream, int index)
        {
            if (inStream == null)
                throw new ArgumentNullException("inStream");
            if (!inStream.CanSeek)
                throw new InvalidOperationException(SR.Get(SRID.SubStreamMustSeek));
            // The stored entry count is checked later, in SeekToIndexEntry, which throws
            // ArgumentOutOfRangeException once the index reaches that count.
            if (index < 0 || index > inStream.Length)
                throw new ArgumentException(SR.Get(SRID.SeekNegative));

            _stream = inStream;
            _index = index;

            Reset();
        }

        private void Reset()
        {
            _exhausted = false;
            _entryLength = SeekToIndexEntry(_index);
        }

        /// <summary>
        /// Uses the same layout as the base class: a leading Int32 that must be 8, an entry count,
        /// then entries each headed by its own size. With a count of 2, index 1 skips entry 0 and
        /// reads entry 1's length, while index 2 throws.
        /// </summary>
        private long SeekToIndexEntry(int i)
        {
            if (i < 0)
                throw new ArgumentException(SR.Get(SRID.SeekNegative));

            _stream.Seek(0, SeekOrigin.Begin);
            BinaryReader br = new BinaryReader(_stream, System.Text.Encoding.Unicode);

            // The next int record is the number of IndexEntries in this stream
            int recordCount = br.ReadInt32();

            if (recordCount != 8)
                throw new SerializationException(SR.Get(SRID.IndexEntryProtocol));

            int count = br.ReadInt32();
            if (count <= i)
            {
                throw new ArgumentOutOfRangeException("i", SR.Get(SRID.SeekBeyond));
            }
            while (i > 0)
            {
                // next int32 is the size of the corresponding entry's IndexEntryReference
                long referenceSizeInByte = br.ReadInt32();

                // Seek to next reference
                _stream.Seek(referenceSizeInByte - ContainerUtilities.Int32Size, SeekOrigin.Current);
                i--;
            }

            // The length of the actual resource stream
            long length = br.ReadInt32();

            // Seek to the offset
            // The - will get modded out, but is needed to get the integer to be unsigned, we aren't counting
            // the offset as part of the entry
            _stream.Seek(-ContainerUtilities.Int32Size, SeekOrigin.Current);

            return length;
        }
    }
}
