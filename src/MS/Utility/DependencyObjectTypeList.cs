/*
 * A growable array of DependencyObjectType references, held as a struct with a public backing
 * array and a count, where only the first Count slots are live. Every growth goes through the
 * private Add(delta, incrCount), which may swap in a larger array. Because this is a value type,
 * changes must be made on the stored variable or through a ref, as AppendTo does. A default
 * instance has a null List, and the first add allocates it.
 */
namespace MS.Utility
{
    using System;
    using System.Windows;

    internal struct DependencyObjectTypeList
    {
        public DependencyObjectType[] List;
        public int Count;

        public DependencyObjectTypeList(int capacity)
        {
            this.List = new DependencyObjectType[capacity];
            this.Count = 0;
        }

        /// <summary>
        /// Raises Count so that index becomes addressable, and the new slots hold null. Example:
        /// with Count 2 and index 5, extra is 4 and Count becomes 6. An index already below Count
        /// changes nothing.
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

        /// <summary>
        /// Linear scan that returns the first slot whose Equals matches, or -1 when there is none.
        /// </summary>
        public int IndexOf(DependencyObjectType value)
        {
            int index = -1;
            for (int i = 0; i < this.Count; i++)
            {
                if (this.List[i].Equals(value))
                {
                    index = i;
                    break;
                }
            }
            return index;
        }

        public bool Contains(DependencyObjectType value)
        {
            return (this.IndexOf(value) != -1);
        }

        /// <summary>
        /// Reserves room without counting it, writes the item, then raises Count, so Count never
        /// covers an unwritten slot.
        /// </summary>
        public void Add(DependencyObjectType item)
        {
            int newIndex = this.Add(1, false);
            this.List[newIndex] = item;
            this.Count++;
        }

        public void Add(ref DependencyObjectType item)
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
        /// Makes room for delta more items and returns the old Count, which is the index of the
        /// first new slot. When full, capacity becomes the larger of double the length and the
        /// exact need. Example: length 4, Count 4, delta 1 grows to 8, while length 4, Count 3,
        /// delta 10 grows to 13. A null List starts at max(delta, 2). With incrCount false, the
        /// caller raises Count after writing.
        /// </summary>
        private int Add(int delta, bool incrCount)
        {
            if (this.List != null)
            {
                if ((this.Count + delta) > this.List.Length)
                {
                    DependencyObjectType[] destinationArray = new DependencyObjectType[Math.Max(this.List.Length * 2, this.Count + delta)];
                    this.List.CopyTo(destinationArray, 0);
                    this.List = destinationArray;
                }
            }
            else
            {
                this.List = new DependencyObjectType[Math.Max(delta, 2)];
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
        /// destinationList is passed by ref so a reallocation inside its Add reaches the caller's
        /// variable instead of a copy.
        /// </summary>
        public void AppendTo(ref DependencyObjectTypeList destinationList)
        {
            for (int i = 0; i < this.Count; i++)
            {
                destinationList.Add(ref this.List[i]);
            }
        }

        public DependencyObjectType[] ToArray()
        {
            DependencyObjectType[] destinationArray = new DependencyObjectType[this.Count];
            Array.Copy(this.List, 0, destinationArray, 0, this.Count);
            return destinationArray;
        }

        public void Clear()
        {
            Array.Clear(this.List, 0, this.Count);
            this.Count = 0;
        }

        /// <summary>
        /// Removes only the first equal item. Later items shift left one place, and the vacated
        /// last slot is cleared so the array drops that reference.
        /// </summary>
        public void Remove(DependencyObjectType value)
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
