/*
 * Implements a block transform that compresses one cache entry's used bytes into another entry
 * through the native zlib encode call, and reverses this with the decode call. Encode stores a
 * block raw when zlib reports Z_BUF_ERROR and records that choice in the Transformed flag, which
 * Decode checks to decide whether to decompress or copy. Both methods copy the block ID into the
 * destination entry and set its Dirty flag.
 */
using System;
using System.Runtime.Serialization;
using System.IO.CompoundFile;
using System.Security;
using System.Security.Permissions;
using System.Windows;

namespace MS.Internal.CompoundFile
{
    /***************************************************************************\
    * ZLibCompressionTransform
    *
    *
    * These classes abstract ZLib's encode/decode interface in a very simple manner
    \**************************************************************************/
    internal class ZLibCompressionTransform : ITransformProcessor
    {
        // Compresses 'entry' into 'destEntry' usings ZLib
        public void Encode(CacheEntry entry, CacheEntry destEntry)
        {
            // The capacity of the destination buffer goes in, and on success the native call
            // replaces it with the compressed length.
            ulong outputBufferSize = (ulong)destEntry.Buffer.Length;
            int ret = UnsafeNativeMethods.ZLib.ums_encode(
                destEntry.Buffer,
                ref outputBufferSize,
                entry.Buffer,
                (ulong)entry.UsedBytes);

            switch (ret)
            {
                case (int)UnsafeNativeMethods.ZLib.ErrorCodes.Success:
                    destEntry.UsedBytes = (int)outputBufferSize;
                    destEntry.Transformed = true;
                    break;
                // Storing the raw bytes with Transformed set to false lets Decode copy them back
                // instead of decompressing.
                case (int)UnsafeNativeMethods.ZLib.ErrorCodes.BufError:
                    //means that the source buffer was too small to compress
                    //so just use the previous buffer
                    Array.Copy(entry.Buffer, destEntry.Buffer, entry.UsedBytes);
                    destEntry.UsedBytes = entry.UsedBytes;
                    destEntry.Transformed = false;
                    break;
                // Any other status code aborts the encode, and the code is carried in the
                // exception message.
                default:
                    throw new SerializationException(SR.Get(SRID.ZLibCompressionError, ret));
            }

            destEntry.ID = entry.ID;
            // The encoded entry is marked dirty, whereas Decode marks its result clean.
            destEntry.Dirty = true;
        }

        // Decompresses 'entry' into 'destEntry' usings ZLib
        public void Decode(CacheEntry entry, CacheEntry destEntry)
        {
            if (entry.Transformed)
            {
                ulong outputBufferSize = 0;
                // A transformed block with no used bytes decodes to zero bytes without calling
                // zlib.
                if (entry.UsedBytes > 0)
                {
                    outputBufferSize = (ulong)destEntry.Buffer.Length;
                    int ret = UnsafeNativeMethods.ZLib.ums_decode(
                            destEntry.Buffer,
                            ref outputBufferSize,
                            entry.Buffer,
                            (ulong)entry.UsedBytes);

                    // Unlike Encode, decoding has no fallback, so any status other than Z_OK
                    // throws.
                    if (ret != (int)UnsafeNativeMethods.ZLib.ErrorCodes.Success)
                    {
                        throw new SerializationException(SR.Get(SRID.ZLibDecompressionError, ret));
                    }
                }
                destEntry.UsedBytes = (int)outputBufferSize;
            }
            else
            {
                // Blocks that Encode stored raw are copied byte for byte.
                Array.Copy(entry.Buffer, destEntry.Buffer, entry.UsedBytes);
                destEntry.UsedBytes = entry.UsedBytes;
            }

            destEntry.ID = entry.ID;
            destEntry.Dirty = false;
        }
    }
}
