/*
 * The clear-text view of a stream whose data the rights-management crypto provider encrypts. The
 * stored form is the clear-text length as an Int64, then the data padded to whole blocks of the
 * provider's block size, each block encrypted on its own with its index as position. The clear
 * text is decrypted whole when the stream is opened and encrypted back when it is flushed.
 */
namespace System.IO.CompoundFile
{
    using System;
    using System.IO;
    using MS.Internal.CompoundFile;

    internal class RightsManagementEncryptedStream : MemoryStream
    {
        private Stream _baseStream;
        private RightsManagementCryptoProvider _cryptoProvider;
        private bool _dirty;

        internal RightsManagementEncryptedStream(Stream baseStream, RightsManagementCryptoProvider cryptoProvider, bool cacheUnencryptedData)
        {
            _baseStream = baseStream;
            _cryptoProvider = cryptoProvider;
            int blockSize = (int)cryptoProvider.GetBlockSize();
            if (baseStream.Length > 0)
            {
                BinaryReader reader = new BinaryReader(baseStream);
                long length = reader.ReadInt64();
                for (uint block = 0; Length < length; block++)
                {
                    byte[] clearText = cryptoProvider.Decrypt(reader.ReadBytes(blockSize), 0, blockSize, block);
                    base.Write(clearText, 0, (int)Math.Min(clearText.Length, length - Length));
                }
                Position = 0;
            }
        }

        public override bool CanWrite
        {
            get { return _baseStream.CanWrite; }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _dirty = true;
            base.Write(buffer, offset, count);
        }

        public override void SetLength(long value)
        {
            _dirty = true;
            base.SetLength(value);
        }

        public override void Flush()
        {
            if (_dirty)
            {
                int blockSize = (int)_cryptoProvider.GetBlockSize();
                byte[] clearText = new byte[(Length + blockSize - 1) / blockSize * blockSize];
                Array.Copy(GetBuffer(), clearText, Length);
                _baseStream.SetLength(0);
                BinaryWriter writer = new BinaryWriter(_baseStream);
                writer.Write(Length);
                for (int block = 0; block * blockSize < clearText.Length; block++)
                {
                    writer.Write(_cryptoProvider.Encrypt(clearText, block * blockSize, blockSize, (uint)block));
                }
                writer.Flush();
                Array.Clear(clearText, 0, clearText.Length);
                _dirty = false;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _baseStream != null)
            {
                Flush();
                _baseStream.Close();
                _baseStream = null;
            }
            base.Dispose(disposing);
        }
    }
}
