/*
 * Encodes a cache entry's used bytes into another entry, and decodes them back; the BlockManager
 * applies one to every block it stores.
 */
namespace MS.Internal.CompoundFile
{
    internal interface ITransformProcessor
    {
        void Encode(CacheEntry entry, CacheEntry destEntry);

        void Decode(CacheEntry entry, CacheEntry destEntry);
    }
}
