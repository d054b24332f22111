/*
 * Names a byte range within a stored stream by the stream's full name, a starting offset and a
 * length. Every constructor runs ValidateArguments, so each instance has a non-negative offset, a
 * positive length, and an end that fits in a long. Load and Save move the two values as a pair of
 * Int64s. ResolveReference opens the range through SubStreamReferenceStream, Exists checks the
 * stream length against the range end, and Intersects and Contains compare ranges in the same
 * stream.
 */
using System;
using System.IO;
using System.Security.Permissions;
using System.Windows;
using MS.Internal.CompoundFile;

namespace System.IO.CompoundFile
{
    /// <summary>
    /// CompoundRangeReference - Internal compound file information block abstraction that provides a reference to any
    /// typed information block.
    /// </summary>
    public class CompoundFileByteRangeReference : CompoundFileStreamReference, IComparable
    {
#region Internal Methods

        /// <summary>
        /// Returns a new read-only stream over just this range, and the caller owns it.
        /// </summary>
        public override Stream ResolveReference(StorageRoot container)
        {
            ContainerUtilities.CheckAgainstNull(container, "container");
            return new SubStreamReferenceStream(container, this);
        }

#endregion Internal Methods

#region Construction
        public CompoundFileByteRangeReference(StreamInfo streamInfo, long offset, long length)
            : base(streamInfo)
        {
            ValidateArguments(offset, length);

            _offset = offset;
            _rangeLength = length;
        }

        public CompoundFileByteRangeReference(string streamFullName, long offset, long length)
            : base(streamFullName)
        {
            ValidateArguments(offset, length);
            _offset = offset;
            _rangeLength = length;
        }

        /// <summary>
        /// Takes only streamReference's full name; its own range or index is not carried over.
        /// </summary>
        public CompoundFileByteRangeReference(CompoundFileStreamReference streamReference, long offset, long length)
            : base(streamReference.FullName)
        {
            ValidateArguments(offset, length);
            _offset = offset;
            _rangeLength = length;
        }

#endregion Constructor

#region Public Methods

        /// <summary>
        /// Reads the offset before the length, matching the order Save writes them. Both pass
        /// through ValidateArguments, so corrupt values throw instead of producing a bad reference.
        /// </summary>
        internal static CompoundFileByteRangeReference Load(string fullName, BinaryReader reader, out int bytesRead)
        {
            // This is an internal function so we don't dofull parameter checking.
            ContainerUtilities.CheckAgainstNull(fullName, "fillName");
            ContainerUtilities.CheckAgainstNull(reader, "reader");
            bytesRead = 0;

            // Offset
            long offset = reader.ReadInt64();

            // Length
            long length = reader.ReadInt64();

            bytesRead = ContainerUtilities.Int64Size * 2;
            return new CompoundFileByteRangeReference(fullName, offset, length);
        }
        /// <summary>
        /// The last test catches overflow. Both values are already known to be non-negative, so the
        /// sum can fall below length only by wrapping. For example, offset long.MaxValue and length
        /// 1 wrap to long.MinValue, which is less than 1, so OverflowException is thrown. A zero
        /// length is refused here.
        /// </summary>
        private static void ValidateArguments(long offset, long length)
        {
            if (offset < 0)
                throw new ArgumentOutOfRangeException("offset", SR.Get(SRID.OffsetNegative));

            if (length <= 0)
                throw new ArgumentOutOfRangeException("length", SR.Get(SRID.LengthLEQZero));

            if (offset + length < length)
                throw new OverflowException(SR.Get(SRID.RangeGTInt64));

        }

#endregion Public Methods

#region Public Properties
        public long Offset { get { return _offset; } }

        public long Length { get { return _rangeLength; } }

        /// <summary>
        /// Treats each range as running from Offset up to but not including Offset + Length, and
        /// subtracts offsets instead of adding lengths. For example, take this range at 10 with
        /// length 10. An r at 5 with length 5 only touches it, since 5 &gt; 5 is false, while r
        /// with length 6 overlaps byte 10 and intersects. Ranges in differently named streams never
        /// intersect.
        /// </summary>
        public bool Intersects(CompoundFileByteRangeReference r)
        {
            ContainerUtilities.CheckAgainstNull(r, "reference component");
            bool intersects = false;
            if (String.Compare(FullName, r.FullName, /*ignoreCase =*/true, System.Globalization.CultureInfo.InvariantCulture) == 0)
            {
                // this can cause exception if offsets are large numbers, so we reorganize it a bit
                if (r.Offset <= Offset)
                    intersects = ( r.Length > (Offset - r.Offset) );
                else
                    intersects = ( (r.Offset - Offset) < Length );
            }

            return(intersects);
        }
        /// <summary>
        /// True when r lies wholly inside this range. For example, this range at 10 with length 10
        /// holds r at 12 with length 8, because 20 &gt;= 20, but not r at 12 with length 9. Both
        /// end sums stay within a long, because ValidateArguments rejected any range whose end
        /// would overflow.
        /// </summary>
        public bool Contains(CompoundFileByteRangeReference r)
        {
            ContainerUtilities.CheckAgainstNull(r, "reference component");
            bool contains = false;
            if (String.Compare(FullName, r.FullName, /*ignoreCase =*/true, System.Globalization.CultureInfo.InvariantCulture) == 0)
            {
                // this can cause exception if offsets are large numbers, so we reorganize it a bit
                if (r.Offset >= Offset && (Length + Offset) >= (r.Offset + r.Length))
                    contains = true;
            }

            return(contains);
        }

        /// <summary>
        /// Does not open the stream; it only asks whether the stream is at least as long as the
        /// range end. Offset 100 with length 50 needs a stream of 150 bytes or more.
        /// </summary>
        public override bool Exists(StorageRoot root)
        {
            ContainerUtilities.CheckAgainstNull(root, "root");
            StreamInfo sInfo = new StreamInfo(root, FullName);

            // If the stream doesn't exist then the subStream doesn't exist.
            if (!sInfo.Exists)
                return false;

            // Check if the streams is long enough to hold the data referenced
            // by this reference's offset and length.
            long endOfData = _offset + _rangeLength;

            return(sInfo.Length >= endOfData);
        }

#endregion Public Methods

#region IComparable
        /// <summary>
        /// Orders by name, then offset, then length, so two ranges at the same offset sort shorter
        /// first. Null sorts first, and any other type, even a subclass, throws ArgumentException.
        /// </summary>
        int IComparable.CompareTo(object referenceComponent)
        {
            if (referenceComponent == null)
                return 1;

            if (referenceComponent.GetType() != typeof(CompoundFileByteRangeReference))
                throw new ArgumentException(SR.Get(SRID.CanNotCompareDiffTypes));

            CompoundFileByteRangeReference rc = (CompoundFileByteRangeReference)referenceComponent;
            int value = String.Compare(FullName, rc.FullName, /*ignoreCase =*/true, System.Globalization.CultureInfo.InvariantCulture);
            if (value != 0)
                return value;

            if (rc._offset < _offset)
                return 1;

            if (rc._offset > _offset)
                return -1;

            if (rc._rangeLength < _rangeLength)
                return 1;

            if (rc._rangeLength > _rangeLength)
                return -1;

            // the arguments are identical
            return 0;
        }
#endregion IComparable

#region Equals, GetHashCode

          /// <summary/>
        public override bool Equals(object referenceComponent)
        {
            if (referenceComponent == null )
                return false;

            // Uses the same exact-type rule as CompareTo, and the offset, length and name must all
            // match for equality.
            if (referenceComponent.GetType() != typeof(CompoundFileByteRangeReference) )
                return false;

            CompoundFileByteRangeReference rc = (CompoundFileByteRangeReference)referenceComponent ;
            return rc._offset == _offset &&
                    rc._rangeLength == _rangeLength &&
                    String.Compare(
                                FullName,
                                rc.FullName,
                                /*ignoreCase =*/true,
                                System.Globalization.CultureInfo.InvariantCulture) == 0;
        }

                /// <summary/>
        public override int GetHashCode()
        {
            // We couldn't add a <long> to the <long> returned, so return this
            return (int)(base.GetHashCode() + _rangeLength * (_rangeLength + _offset)) % Int32.MaxValue;
        }

#endregion Equals, GetHashCode

#region Internal Methods

        /// <summary>
        /// As with the index reference, a null writer skips writing, but the size, twice Int64Size,
        /// is still returned.
        /// </summary>
        internal int Save(BinaryWriter writer)
        {
            if (writer != null)
            {
                writer.Write(_offset);
                writer.Write(_rangeLength);
            }

            return ContainerUtilities.Int64Size * 2;
        }

#endregion Internal Methods        

#region Private Members/Classes

        /// <summary>
        /// Both fields are set only through ValidateArguments: _offset is non-negative,
        /// _rangeLength is positive, and their sum never exceeds long.MaxValue.
        /// </summary>
        private long _offset;
        private long _rangeLength;

#endregion Private Members/Classes

    }
}
