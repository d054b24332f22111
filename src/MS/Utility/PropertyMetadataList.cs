/*
 * A growable array of PropertyMetadata. DependencyProperty.MetadataList uses it as a table indexed
 * by DependencyObjectType.ID, where a null slot means nothing has been resolved for that type yet.
 * Only the first Count slots are live. Growth goes through the private Add(delta, incrCount) and
 * can replace List, so the struct must be changed in place or through a ref, never on a copy.
 */
namespace MS.Utility
{
    using System;
    using System.Windows;

    internal struct PropertyMetadataList
    {
        public PropertyMetadata[] List;
        public int Count;

        public PropertyMetadataList(int capacity)
        {
            this.List = new PropertyMetadata[capacity];
            this.Count = 0;
        }

        /// <summary>
        /// Lets a caller write straight into List[index]. If index is at or past Count, Count
        /// becomes index + 1 and the added slots are null. Example: with Count 0, index 3 gives
        /// Count 4 with four null slots.
        /// </summary>
        public void EnsureIndex(int index)
        {
            int extra = (index + 1) - this.Count;
            if (extra > 0)
            {
                this.Add(extra);
            }
        }

        public bool IsValidIndex(int index)
        {
            return (index < this.Count);
        }

        public int IndexOf(PropertyMetadata value)
        {
            int index = -1;
            for (int i = 0; i < this.Count; i++)
            {
                if (object.Equals(this.List[i], value))
                {
                    index = i;
                    break;
                }
            }
            return index;
        }

        public bool Contains(PropertyMetadata value)
        {
            return (this.IndexOf(value) != -1);
        }

        /// <summary>
        /// Grows first, stores the item, then counts it, so no counted slot is left unwritten.
        /// </summary>
        public void Add(PropertyMetadata item)
        {
            int newIndex = this.Add(1, false);
            this.List[newIndex] = item;
            this.Count++;
        }

        public void Add(ref PropertyMetadata item)
        {
            int newIndex = this.Add(1, false);
            this.List[newIndex] = item;
            this.Count++;
        }

        public int Add()
        {
            return this.Add(1, true);
        }

        public int Add(int delta)
        {
            return this.Add(delta, true);
        }

        /// <summary>
        /// Returns the old Count as the first new index. When Count + delta exceeds the length, the
        /// array is replaced by one of max(2 × length, Count + delta) and the old contents are
        /// copied over. Example: length 3, Count 3, delta 1 gives a new length of 6. A null List
        /// gets max(delta, 2) slots. With incrCount false, Count stays for the caller to raise.
        /// </summary>
        private int Add(int delta, bool incrCount)
        {
            if (this.List != null)
            {
                if ((this.Count + delta) > this.List.Length)
                {
                    PropertyMetadata[] destinationArray = new PropertyMetadata[Math.Max(this.List.Length * 2, this.Count + delta)];
                    this.List.CopyTo(destinationArray, 0);
                    this.List = destinationArray;
                }
            }
            else
            {
                this.List = new PropertyMetadata[Math.Max(delta, 2)];
            }
            int count = this.Count;
            if (incrCount)
            {
                this.Count += delta;
            }
            return count;
        }

        public void Sort()
        {
            if (this.List != null)
            {
                Array.Sort(this.List, 0, this.Count);
            }
        }

        /// <summary>
        /// destinationList is taken by ref because its Add may replace the List array, and a
        /// by-value copy would lose that.
        /// </summary>
        public void AppendTo(ref PropertyMetadataList destinationList)
        {
            for (int i = 0; i < this.Count; i++)
            {
                destinationList.Add(ref this.List[i]);
            }
        }

        public PropertyMetadata[] ToArray()
        {
            PropertyMetadata[] destinationArray = new PropertyMetadata[this.Count];
            Array.Copy(this.List, 0, destinationArray, 0, this.Count);
            return destinationArray;
        }

        public void Clear()
        {
            if (this.List != null)
            {
                Array.Clear(this.List, 0, this.Count);
            }
            this.Count = 0;
        }

        /// <summary>
        /// Only the first matching entry goes: the tail moves down one slot, the last slot is
        /// nulled, and Count drops by one.
        /// </summary>
        public void Remove(PropertyMetadata value)
        {
            int index = this.IndexOf(value);
            if (index != -1)
            {
                Array.Copy(this.List, index + 1, this.List, index, (this.Count - index) - 1);
                Array.Clear(this.List, this.Count - 1, 1);
                this.Count--;
            }
        }
    }
}
