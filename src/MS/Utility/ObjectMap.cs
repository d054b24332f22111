/*
 * A small map from int keys to objects, kept as an array of entries sorted by key, where only the
 * first Count entries are live. LocalStore holds one per DependencyObject, keyed by each
 * property's GlobalIndex. Being a value type, it is changed on the stored variable only.
 */
namespace MS.Utility
{
    using System;

    internal struct ObjectMap
    {
        internal struct Entry
        {
            public int Key;
            public object Value;
        }

        public Entry[] Entries;
        public int Count;

        /// <summary>
        /// The index of the entry with this key, or the bitwise complement of where it would go.
        /// </summary>
        public int Search(int key)
        {
            int low = 0;
            int high = Count - 1;
            while (low <= high)
            {
                int mid = (low + high) >> 1;
                int midKey = Entries[mid].Key;
                if (midKey == key)
                    return mid;
                if (midKey < key)
                    low = mid + 1;
                else
                    high = mid - 1;
            }
            return ~low;
        }

        /// <summary>
        /// The index of the entry with this key, inserting an empty one in key order if none.
        /// </summary>
        public int EnsureEntry(int key)
        {
            int index = Search(key);
            if (index >= 0)
                return index;

            index = ~index;
            if (Entries == null)
            {
                Entries = new Entry[2];
            }
            else if (Count == Entries.Length)
            {
                Entry[] larger = new Entry[Count * 2];
                Array.Copy(Entries, larger, Count);
                Entries = larger;
            }
            Array.Copy(Entries, index, Entries, index + 1, Count - index);
            Entries[index].Key = key;
            Entries[index].Value = null;
            Count++;
            return index;
        }

        public void RemoveEntry(int index)
        {
            Array.Copy(Entries, index + 1, Entries, index, Count - index - 1);
            Count--;
            Entries[Count] = new Entry();
        }
    }
}
