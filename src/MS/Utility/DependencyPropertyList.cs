/*
 * A growable array of DependencyProperty. DependencyProperty.RegisteredPropertyList uses it to
 * collect every constructed property in construction order. Only the first Count slots are live.
 * The private Add(delta, incrCount) handles all growth and can replace List, so the struct must be
 * changed in place or via a ref.
 */
namespace MS.Utility
{
    using System;
    using System.Windows;

    internal struct DependencyPropertyList
    {
        public DependencyProperty[] List;
        public int Count;

        public DependencyPropertyList(int capacity)
        {
            this.List = new DependencyProperty[capacity];
            this.Count = 0;
        }

        /// <summary>
        /// Extends Count to index + 1 when needed, filling the new slots with null. Example: Count
        /// 1 and index 2 adds two null slots, giving Count 3.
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

        public int IndexOf(DependencyProperty value)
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

        public bool Contains(DependencyProperty value)
        {
            return (this.IndexOf(value) != -1);
        }

        /// <summary>
        /// Makes room uncounted, writes the property, then increments Count, so the new slot is
        /// filled before it counts as live.
        /// </summary>
        public void Add(DependencyProperty item)
        {
            int newIndex = this.Add(1, false);
            this.List[newIndex] = item;
            this.Count++;
        }

        public void Add(ref DependencyProperty item)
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
        /// Returns the old Count as the start of the new region. Capacity grows to max(2 × length,
        /// Count + delta) only when the request does not fit. Example: length 2 and Count 2 with
        /// delta 3 grows to 5. A null List starts with max(delta, 2) slots. Count rises here only
        /// when incrCount is true.
        /// </summary>
        private int Add(int delta, bool incrCount)
        {
            if (this.List != null)
            {
                if ((this.Count + delta) > this.List.Length)
                {
                    DependencyProperty[] destinationArray = new DependencyProperty[Math.Max(this.List.Length * 2, this.Count + delta)];
                    this.List.CopyTo(destinationArray, 0);
                    this.List = destinationArray;
                }
            }
            else
            {
                this.List = new DependencyProperty[Math.Max(delta, 2)];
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
        /// The destination is by ref so that its growth, which may swap its array, is kept.
        /// </summary>
        public void AppendTo(ref DependencyPropertyList destinationList)
        {
            for (int i = 0; i < this.Count; i++)
            {
                destinationList.Add(ref this.List[i]);
            }
        }

        public DependencyProperty[] ToArray()
        {
            DependencyProperty[] destinationArray = new DependencyProperty[this.Count];
            Array.Copy(this.List, 0, destinationArray, 0, this.Count);
            return destinationArray;
        }

        public void Clear()
        {
            Array.Clear(this.List, 0, this.Count);
            this.Count = 0;
        }

        /// <summary>
        /// Deletes only the first equal entry. Later entries move down one, the freed last slot is
        /// set to null, and Count decreases.
        /// </summary>
        public void Remove(DependencyProperty value)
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
