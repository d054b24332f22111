/*
 * Helpers shared by the compound-file code: the sizes of the integer types it writes, a null
 * argument check, and strings stored as an Int32 byte length, their UTF-16 characters and zero
 * padding up to the next four-byte boundary.
 */
namespace MS.Internal.CompoundFile
{
    using System;
    using System.IO;
    using System.Text;

    internal static class ContainerUtilities
    {
        internal const int Int32Size = 4;
        internal const int Int64Size = 8;

        internal static void CheckAgainstNull(object paramRef, string testStringIdentifier)
        {
            if (paramRef == null)
            {
                throw new ArgumentNullException(testStringIdentifier);
            }
        }

        // Returns the bytes the string takes, prefix and padding included; a null writer only
        // measures. A null string is written as an empty one.
        internal static int WriteByteLengthPrefixedDWordPaddedUnicodeString(BinaryWriter writer, string outputString)
        {
            byte[] characters = Encoding.Unicode.GetBytes(outputString ?? String.Empty);
            int padding = PaddingFor(characters.Length);
            if (writer != null)
            {
                writer.Write(characters.Length);
                writer.Write(characters);
                writer.Write(new byte[padding]);
            }
            return Int32Size + characters.Length + padding;
        }

        internal static string ReadByteLengthPrefixedDWordPaddedUnicodeString(BinaryReader reader)
        {
            int bytesRead;
            return ReadByteLengthPrefixedDWordPaddedUnicodeString(reader, out bytesRead);
        }

        internal static string ReadByteLengthPrefixedDWordPaddedUnicodeString(BinaryReader reader, out int bytesRead)
        {
            int length = reader.ReadInt32();
            byte[] characters = reader.ReadBytes(length);
            if (characters.Length != length)
            {
                throw new EndOfStreamException();
            }
            int padding = PaddingFor(length);
            reader.ReadBytes(padding);
            bytesRead = Int32Size + length + padding;
            return Encoding.Unicode.GetString(characters);
        }

        private static int PaddingFor(int length)
        {
            return (Int32Size - length % Int32Size) % Int32Size;
        }
    }
}
