/*
 * The metadata of a storage element, kept in the element's property storage.
 */
namespace System.IO.CompoundFile
{
    internal class CompoundFileMetadataStorageManager
    {
    }
}
