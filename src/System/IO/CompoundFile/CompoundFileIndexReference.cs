/*
 * Names one entry of an indexed stream by the stream's full name and a zero-based entry number.
 * ResolveReference hands the reference to SubStreamReferenceStream, which walks the stream's entry
 * table to that entry. Exists reads only the table header to see whether the entry count covers
 * the index. Save writes just the index as one Int32 and Load reads it back, with the name
 * supplied by the caller. Comparison and equality combine the index with the name, matched
 * case-insensitively under the invariant culture.
 */
using System;
using System.IO;
using System.Security.Permissions;
using System.Windows;
using System.Runtime.Serialization;
using System.Text;
using System.IO.CompoundFile;
using MS.Internal.CompoundFile;

namespace System.IO.CompoundFile
{
    public class CompoundFileIndexReference : CompoundFileStreamReference, IComparable
    {
#region Internal Methods

        /// <summary>
        /// Each call opens a new stream over the container, and the caller owns the returned
        /// stream.
        /// </summary>
        public override Stream ResolveReference(StorageRoot container)
        {
            ContainerUtilities.CheckAgainstNull(container, "container");
            return new SubStreamReferenceStream(container, this);
        }

#endregion Internal Methods

#region Construction
        /// <summary>
        /// All three constructors reject a negative index. The upper bound is checked only when the
        /// stream's entry table is read.
        /// </summary>
        public CompoundFileIndexReference(StreamInfo streamInfo, int index) : base(streamInfo)
        {
            if (index < 0)
                throw new ArgumentOutOfRangeException("index", SR.Get(SRID.IndexLTZero));
            _index = index;
        }

        public CompoundFileIndexReference(string streamFullName, int index) : base(streamFullName)
        {
            if (index < 0)
                throw new ArgumentOutOfRangeException("index", SR.Get(SRID.IndexLTZero));
            _index = index;
        }

        /// <summary>
        /// Only streamReference's full name is kept; any index or range it carried is dropped.
        /// </summary>
        public CompoundFileIndexReference(CompoundFileStreamReference streamReference, int index) : base(streamReference.FullName)
        {
            if (index < 0)
                throw new ArgumentOutOfRangeException("index", SR.Get(SRID.IndexLTZero));
            _index = index;
        }

#endregion Constructor

#region Public Methods

        /// <summary>
        /// A negative Int32 in the data reaches the constructor and throws
        /// ArgumentOutOfRangeException. bytesRead reports the Int32Size bytes consumed so the
        /// caller can advance its own count.
        /// </summary>
        internal static CompoundFileIndexReference Load(string fullName, BinaryReader reader, out int bytesRead)
        {
            // This is an internal function so we don't dofull parameter checking.
            ContainerUtilities.CheckAgainstNull(fullName, "fillName");

            ContainerUtilities.CheckAgainstNull(reader, "reader");
            bytesRead = 0;

            // Index
            int index = reader.ReadInt32();

            bytesRead = ContainerUtilities.Int32Size;
            return new CompoundFileIndexReference(fullName, index);
        }

#endregion Public Methods

#region Public Properties

        public int Index { get { return _index; } }

        /// <summary>
        /// An index reference covers a single entry, so overlap and containment both reduce to
        /// equality. A null argument throws instead of returning false.
        /// </summary>
        public bool Intersects(CompoundFileIndexReference referenceComponent)
        {
            if (referenceComponent == null)
                throw new ArgumentNullException("referenceComponent");
            //If the two refer to the same object, they intersect.
            return (Equals(referenceComponent)) ;
        }
        public bool Contains(CompoundFileIndexReference r)
        {
            if (r == null)
                throw new ArgumentNullException("r");
            //If the two refer to the same object, they Contains.
            return (Equals(r)) ;
        }

        /// <summary>
        /// Returns false when the stream is missing. Throws SerializationException when the
        /// header's first Int32 is not 8 or the count is negative. Otherwise returns true only if
        /// the count exceeds the index, so a count of 3 gives true for indexes 0 to 2 and false for
        /// 3.
        /// </summary>
        public override bool Exists(StorageRoot root)
        {
            ContainerUtilities.CheckAgainstNull(root, "root");
            StreamInfo sInfo = new StreamInfo(root, FullName);

            // If the stream doesn't exist then the sub-stream doesn't exist.
            if (!sInfo.Exists)
                return false;

            using Stream s = sInfo.Open(FileMode.Open, sInfo.OpenAccess);
            BinaryReader br = new BinaryReader(s, System.Text.Encoding.Unicode);

            // The next int record is the number of IndexEntries in this stream
            int recordCount = br.ReadInt32();
            if (recordCount != 8)
                throw new SerializationException(SR.Get(SRID.IndexEntryProtocol));

            int count = br.ReadInt32();
            if (count < 0)
                throw new SerializationException(SR.Get(SRID.IndexEntryProtocol));

            br.Close();
            s.Close();

            return (count > _index) ;
        }

#endregion Public Methods

#region IComparable
        /// <summary>
        /// Orders by name first, then by index, so ("a", 2) sorts after ("A", 1) and before ("b",
        /// 0). Null sorts first, and anything that is not exactly this type, including a subclass,
        /// throws ArgumentException.
        /// </summary>
        int IComparable.CompareTo(object referenceComponent)
        {
            if (referenceComponent == null)
                return 1;

            if (referenceComponent.GetType() != typeof(CompoundFileIndexReference))
                throw new ArgumentException(SR.Get(SRID.CanNotCompareDiffTypes));

            CompoundFileIndexReference rc = (CompoundFileIndexReference)referenceComponent;
            int value = String.Compare(FullName, rc.FullName, /*ignoreCase =*/true, System.Globalization.CultureInfo.InvariantCulture);
            if (value != 0)
                return value;

            if (rc._index < _index)
                return 1;

            if (rc._index > _index)
                return -1;

            // the arguments are identical
            return 0;
        }
#endregion IComparable

#region Equals, GetHashCode

        /// <summary/>
        public override bool Equals(object referenceComponent)
        {
            if (referenceComponent == null)
                return false;

            // Requires an exact type match, so a subclass instance never equals this one, which
            // agrees with CompareTo's type check.
            if (referenceComponent.GetType() != typeof(CompoundFileIndexReference))
                return false;

            CompoundFileIndexReference rc = (CompoundFileIndexReference)referenceComponent;
            return rc._index == _index &&
                    String.Compare(
                                FullName,
                                rc.FullName,
                                /*ignoreCase =*/true,
                                System.Globalization.CultureInfo.InvariantCulture) == 0;
        }

                /// <summary/>
        public override int GetHashCode()
        {
            // We couldn't add a <long> to the <long> returned, so return this.
            return ( (base.GetHashCode() + Index) % Int32.MaxValue );
        }

#endregion Equals, GetHashCode

#region Internal Methods

        /// <summary>
        /// With a null writer nothing is written, but the size is still returned, so a caller can
        /// measure a reference before saving it.
        /// </summary>
        internal int Save(BinaryWriter writer)
        {
            if (writer != null)
                writer.Write(_index);

            return ContainerUtilities.Int32Size;
        }

#endregion Internal Methods        

#region Private Members/Classes

        /// <summary>
        /// Never negative; set only by a constructor.
        /// </summary>
        private int _index;

#endregion Private Members/Classes

    }
}
