/*
 * Keeps committed rights-management grants and uses them to encrypt or decrypt slices of container
 * data. Callers register grants with AddCommittedGrant. Encryption uses the first grant whose
 * right is named EDIT or OWNER; decryption uses the first grant added, whatever its right. Each
 * call copies the requested slice into a scratch buffer and hands that buffer to the chosen grant,
 * and the block size is fixed at 512 bytes.
 */
using System;
using System.IO.CompoundFile;
using System.Collections;
using System.Windows;

using System.Security.SecurePlatform;

using MS.Internal;

namespace MS.Internal.CompoundFile
{
    internal class RightsManagementCryptoProvider
    {
        /// <summary>
        /// Order matters: the first grant added is the one used to decrypt.
        /// </summary>
        private ArrayList _committedGrantList = new ArrayList(6);
        private const int defaultBlockSize = 512;

        private uint GetDecryptorBlockSize()
        {
            return defaultBlockSize; // default value
        }

        /// <summary>
        /// Always returns a power of 2 multiple of 512 bytes
        /// </summary>
        internal uint GetBlockSize()
        {
            uint size = this.GetDecryptorBlockSize();

            if (size <= defaultBlockSize)
            {
                // Sizes of 0 or 1 fall back to the default, which keeps the division below from
                // dividing by zero.
                if (size <= 1)
                {
                    return defaultBlockSize;
                }
                // With the fixed 512 this gives (512 / 512) * 512 = 512; a size of 100 would give
                // (512 / 100) * 100 = 500, the largest multiple of 100 not above 512.
                size = (defaultBlockSize / size) * size; // find multiple
            }

            return size;
        }

        /// <summary>
        /// indicates that blocks are large enough to allow merging (when necessary);
        /// </summary>
        internal bool CanMergeBlocks 
        {
            get 
            { 
                // With the fixed 512-byte decryptor size this is always true.
                uint decSize = this.GetDecryptorBlockSize();
                if (decSize > 1)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Committed Grants
        /// </summary>
        internal ArrayList CommittedGrantList
        {
            // Returns the live list, so changes made through it change which grants Encrypt and
            // Decrypt pick.
            get { return _committedGrantList; }
        }
        internal void AddCommittedGrant(CommittedGrant committedGrant)
        {
            if (committedGrant == null)
            {
                throw new ArgumentNullException("committedGrant");
            }
            _committedGrantList.Add(committedGrant);
        }
        private CommittedGrant GetCommittedGrantForEncryption()
        {
            CommittedGrant committedGrantForEncryption = null;
            foreach (CommittedGrant grant in _committedGrantList)
            {
                // Rights are matched by exact, case-sensitive name, and the earliest matching
                // grant in the list wins.
                if (grant.Right.Name == "EDIT" ||
                    grant.Right.Name == "OWNER")
                {
                    committedGrantForEncryption = grant;
                    break;
                }
            }
            return committedGrantForEncryption;
        }
        
        private CommittedGrant GetCommittedGrantForDecryption()
        {
            // Decryption takes the first grant regardless of its right.
            if (_committedGrantList.Count > 0)
            {
                return _committedGrantList[0] as CommittedGrant;
            }
            return null;
        }

        internal bool IsReadyToEncrypt
        {
            get
            {                    
                // Uses the same selection as Encrypt, so true means Encrypt will not throw for a
                // missing grant.
                return (GetCommittedGrantForEncryption() != null);
            }
        }
        
        internal bool IsReadyToDecrypt
        {
            get
            {                    
                return (GetCommittedGrantForDecryption() != null);
            }
        }       

        internal byte[] Encrypt(byte[] inputBuffer, int offset, int size, uint position)
        {
            byte[] outputBuffer = null;
            byte[] srcBuffer = new byte[size];

            CommittedGrant committedGrantForEncryption = GetCommittedGrantForEncryption();
            if (committedGrantForEncryption == null)
            {
                throw new ApplicationException(SR.Get(SRID.RMNotAllowedToEncrypt));
            }

            try
            {
                // Only the bytes from offset to offset + size reach the grant; Array.Copy throws
                // if that range runs past the end of inputBuffer.
                Array.Copy(inputBuffer, offset, srcBuffer, 0, size);
                outputBuffer = committedGrantForEncryption.Encrypt(srcBuffer);
            }
            finally
            {
                // The plaintext copy is cleared whether or not encryption succeeds.
                if (srcBuffer != null) Array.Clear(srcBuffer, 0, srcBuffer.Length);
            }

            return outputBuffer;
        }

        internal byte[] Decrypt(byte[] inputBuffer, int offset, int size, uint position)
        {
            byte[] outputBuffer = null;

            byte[] srcBuffer = new byte[size];

            // Unlike Encrypt, any registered grant is enough here.
            CommittedGrant committedGrantForDecryption = GetCommittedGrantForDecryption();
            if (committedGrantForDecryption == null)
            {
                throw new ApplicationException(SR.Get(SRID.RMNotAllowedToDecrypt));
            }

            try
            {
                Array.Copy(inputBuffer, offset, srcBuffer, 0, size);

                outputBuffer = committedGrantForDecryption.Decrypt(srcBuffer);
            }
            catch (Exception e)
            {
                if (outputBuffer != null) Array.Clear(outputBuffer, 0, outputBuffer.Length);
                throw e;
            }
            return outputBuffer;
        }
    }
}
