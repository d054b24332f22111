/*
 * Wraps an ObjectMap as a per-property value store keyed by each DependencyProperty's GlobalIndex,
 * where a null value means no entry.
 */
namespace System.Windows
{
    /// <summary>
    ///     This LOGICAL struct stores DependencyObject properties for Dependency Objects.
    ///
    ///     It is a logical structure around MS.Utility.ObjectMap
    /// </summary>
    internal struct LocalStore
    {
        internal MS.Utility.ObjectMap Map;

        public object this[DependencyProperty dp]
        {
            get
            {
                // A negative Search result counts as no entry, so a missing property reads as
                // null.
                int loc = Map.Search(dp.GlobalIndex);

                if (loc >= 0)
                    return Map.Entries[loc].Value;

                return null;
            }

            set
            {
                // Setting null removes the entry instead of storing null, and removing an absent
                // key does nothing.
                if (value == null)
                {
                    // Just remove the entry if the value being set is null
                    int loc = Map.Search(dp.GlobalIndex);

                    if (loc >= 0)
                        Map.RemoveEntry(loc);
                }
                else
                {
                    // Otherwise set the entry and then set the value.

                    int loc = Map.EnsureEntry(dp.GlobalIndex);

                    Map.Entries[loc].Value = value;
                }
            }
        }
    }
}
