/*
 * Represents one signature stored in a compound file and checks it against the streams it
 * references, along with a typed list of such signatures. A DigitalSignature keeps the signature
 * stream's info, the document root and the references. The signature processor, the signature
 * stream and a data stream over the referenced streams are opened only when a query first needs
 * them. Each query seeks the shared signature stream back to its start before handing it to the
 * processor, and after Dispose every public member throws ObjectDisposedException.
 * DigitalSignatureCollection wraps an ArrayList, refusing non-signature items, writes when
 * read-only, and all access after Invalidate.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Collections;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using MS.Internal.CompoundFile;

namespace System.IO.CompoundFile
{
    [Serializable()]
    public class DigitalSignature : MarshalByRefObject
    {
        #region Internal Constructor

        /// <summary>
        /// Constructs a DigitalSignature object.
        /// </summary>
        /// <param name="docRoot">Contains the value of a field named "docRoot"</param>
        /// <param name="sigStream">a Stream object containing Microsoft Authenticode(TM) digital signature data.</param>
        /// <param name="references">Contains the value of a field named "references"</param>
        /// <param name="processorType">type of processor</param>
        internal DigitalSignature(
            StorageRoot docRoot,
            StreamInfo sigStream,
            CompoundFileReferenceCollection references,
            DigitalSignatureManager.DigitalSignatureProcessor processorType)
        {
            // Each argument is dereferenced later by LazyInit or ReferencesExist, so nulls are
            // refused up front.
            if (docRoot == null)
            {
                throw new ArgumentNullException("docRoot");
            }

            if (sigStream == null)
            {
                throw new ArgumentNullException("sigStream");
            }

            if (references == null)
            {
                throw new ArgumentNullException("references");
            }

            // The signature must be read later, so a stream info opened for writing only is
            // refused.
            if (sigStream.OpenAccess == FileAccess.Write)
            {
                throw new ArgumentException(SR.Get(SRID.WriteOnlyFile));
            }

            _root = docRoot;

            //  Make an internal copy of the references if it was read-write
            if (references.IsReadOnly == false)
            {
                _referenceArray = new CompoundFileReferenceCollection(references, true);
            }
            else
            {
                _referenceArray = references;
            }

            _sigStreamInfo = sigStream;
            _processorType = processorType;
            // The processor and both streams start null and are created on demand by LazyInit.
            _signatureStream = null;
            _dataStream = null;
            _signatureProcessor = null;
        }
        #endregion Internal Constructor

        #region Public APIs

        public string Identifier
        {
            get
            {
                CheckDisposed();  
                // The identifier is the name of the signature stream.
                return _sigStreamInfo.Name;
            }
        }

        public CompoundFileReferenceCollection References
        {
            get
            {
                CheckDisposed();
                return _referenceArray;
            }
        }

        /// <summary>
        /// Produces a byte array containing the signer in PKCS#7 encoding.
        /// </summary>
        /// <returns>a byte array containing the signer in PKCS#7 encoding</returns>
        public byte[] GetSigner()
        {
            // The signature stream is shared by all queries, so it is rewound before each one and
            // the processor always reads it from the start.
            LazyInit(LazyInitEnum.EnsureSignatureProcessor | LazyInitEnum.EnsureSignatureStream);
            _signatureStream.Seek(0, SeekOrigin.Begin);
            return _signatureProcessor.GetSigner(_signatureStream);
        }

        /// <summary>
        /// Returns the time when the signer declares it has created the signature.
        /// </summary>
        /// <remarks>
        /// By default this method does not perform any check on the validity of the 
        /// time.
        /// </remarks>
        /// <returns>a DateTime object representing the time when the signer declares 
        /// it has created the signature</returns>
        public DateTime SigningTime()
        {
            LazyInit(LazyInitEnum.EnsureSignatureProcessor | LazyInitEnum.EnsureSignatureStream);
            _signatureStream.Seek(0, SeekOrigin.Begin);
            return _signatureProcessor.SigningTime(_signatureStream);
        }

        /// <summary>
        /// Produces a X509Certificate object containing the public key information of the 
        /// signer of the data used when the signature was computed.
        /// </summary>
        /// <returns>a X509Certificate2 object containing the public key information of 
        /// the signer of the data used when the signature was computed</returns>
        public X509Certificate2 GetX509Certificate()
        {
            LazyInit(LazyInitEnum.EnsureSignatureProcessor | LazyInitEnum.EnsureSignatureStream);
            _signatureStream.Seek(0, SeekOrigin.Begin);
            return _signatureProcessor.GetX509Certificate(_signatureStream);
        }

        /// <summary>
        /// Verifies whether the signature was valid and also verifies whether the certificate 
        /// is expired.
        /// </summary>
        /// <param name="verifySignatureOnly">Contains the value of a field named "verifySignatureOnly"</param>
        /// <returns>VerityResult</returns>
        public VerifyResult Verify(bool verifySignatureOnly)
        {
            // Missing referenced streams are reported before any stream is opened, so a signed
            // stream that was deleted gives ReferenceNotFound rather than InvalidSignature.
            if (!ReferencesExist())
            {
                return VerifyResult.ReferenceNotFound;
            }

            LazyInit(LazyInitEnum.EnsureSignatureProcessor | LazyInitEnum.EnsureDataStream |
                     LazyInitEnum.EnsureSignatureStream);
            // Both streams may have been read by an earlier call, so each is rewound before
            // verification.
            _dataStream.Seek(0, SeekOrigin.Begin);
            _signatureStream.Seek(0, SeekOrigin.Begin);
            VerifyResult result;
            // The certificate is checked only after the signature matches and is skipped when
            // verifySignatureOnly is true; a matching signature whose certificate fails
            // VerifyCertificate gives Success with true and InvalidCertificate with false.
            if (_signatureProcessor.VerifySignature(_dataStream, _signatureStream))
            {
                result = VerifyResult.Success;
                if (!(verifySignatureOnly))
                {
                    result = VerifyCertificate();
                }
            }
            else
            {
                result = VerifyResult.InvalidSignature;
            }

            return result;
        }
        #endregion

        #region Internals

        /// <summary>
        /// A second call finds _root null and does nothing; clearing _root is what makes
        /// CheckDisposed throw afterward.
        /// </summary>
        internal void Dispose()
        {
            if (_root != null)
            { 
                _signatureProcessor = null;
                if (_referenceArray != null)
                {
                    _referenceArray.Invalidate();
                    _referenceArray = null;
                    _referenceArray = null;
                }

                _sigStreamInfo = null;

                if (_signatureStream != null)
                {
                    _signatureStream.Close();
                    _signatureStream = null;
                }

                if (_dataStream != null)
                {
                    _dataStream.Close();
                    _dataStream = null;
                }

                _root = null;
            }
        }

        #endregion Internals
    
        #region Privates

        /// <summary>
        /// Flags can be combined so one LazyInit call ensures several members at once.
        /// </summary>
        [Flags]
        private enum LazyInitEnum
        {
            EnsureSignatureProcessor    = 1,
            EnsureDataStream            = 2,
            EnsureSignatureStream       = 4,
        }

        // Lazy initializes instances of internals.
        private void LazyInit(LazyInitEnum flags)
        {
            // Each flagged member is created only while still null, so repeated calls reuse the
            // same processor and streams.
            CheckDisposed();

            if ( ( (flags & LazyInitEnum.EnsureSignatureProcessor) != 0 ) &&
                 (_signatureProcessor == null) )
            {
                _signatureProcessor = DigitalSignatureManager.LoadSignatureProcessor(_processorType);
            }
            if ( ( (flags & LazyInitEnum.EnsureDataStream) != 0 ) &&
                 (_dataStream == null) )
            {
                _dataStream = new ReferenceStream(_root, _referenceArray);
            }
            if ( ( (flags & LazyInitEnum.EnsureSignatureStream) != 0 ) &&
                 (_signatureStream == null) )
            {
                // The signature stream is opened with the same access mode as the root.
                _signatureStream = _sigStreamInfo.Open(FileMode.Open, _root.OpenAccess);
            }
        }


        private bool ReferencesExist()
        {
            CheckDisposed();

            // A null reference list counts as not found, while an empty list passes because there
            // is nothing to look for.
            if ( _referenceArray != null )
            {
                foreach (CompoundFileReference reference in _referenceArray)
                {
                    if (!reference.Exists(_root))
                    {
                        return false;
                    }
                }
            }
            else
                return false;

            return true;
        }

        private VerifyResult VerifyCertificate()
        {
            VerifyResult result = VerifyResult.Success;
            
            X509Certificate2 cert = GetX509Certificate();
            // The certificate must first pass its own Verify before its extensions are examined.
            bool verified = cert.Verify();

            if (verified)
            {
                X509ExtensionCollection exts = cert.Extensions;
                // A certificate with no extensions is accepted; otherwise a key-usage extension
                // including DigitalSignature is required, so a certificate whose only key usage is
                // KeyCertSign gives InvalidCertificate.
                verified = (exts.Count == 0);
                foreach (X509Extension ext in exts)
                {
                    X509KeyUsageExtension kuExt = ext as X509KeyUsageExtension;
                    if ( (kuExt != null) && ( (kuExt.KeyUsages & X509KeyUsageFlags.DigitalSignature) > 0) )
                    {
                        verified = true;
                        break;
                    }
                }
            }

            if (!verified)
            {
                result = VerifyResult.InvalidCertificate;
            }

            return result;
        }

        private void CheckDisposed()
        {
            // The constructor refuses a null root, so a null _root can only come from Dispose.
            if (_root == null) throw new ObjectDisposedException("DigitalSignature");
        }

        #endregion Privates

        #region Enums

        /// <summary>
        /// Success means the signature matched and, unless only the signature was checked, the
        /// certificate passed too.
        /// </summary>
        public enum VerifyResult : byte
        {
            Success,
            InvalidCertificate,
            InvalidSignature,
            ReferenceNotFound
        }

        #endregion Enums

        #region Private Members
        private DigitalSignatureManager.DigitalSignatureProcessor _processorType;
        private ISignatureProcessor _signatureProcessor;
        /// <summary>
        /// Set once in the constructor and cleared by Dispose; its null state marks the object as
        /// disposed.
        /// </summary>
        private StorageRoot _root;

        //  Data stream associated w/ verification step.  This will be lazy-initialized.
        private Stream _dataStream;

        private StreamInfo _sigStreamInfo;

        //  Digital signature data Stream associated w/ any data stored without the cf code.
        //  This will be lazy-initialized.
        private Stream _signatureStream;

        //  Internal list of references.  If the reference collection is a ReadOnlyCollection,
        //  this variable will be a pointer to it. Otherwise, this will point to a reference
        //  set made as a copy of the old one.
        private CompoundFileReferenceCollection _referenceArray;
        #endregion
    }

    /// <summary>
    /// List of DigitalSignature items whose writes are refused when built read-only and whose
    /// members all throw after Invalidate.
    /// </summary>
    [Serializable()]
    public class DigitalSignatureCollection : MarshalByRefObject, IList
    {
        #region Internals

        /// <summary>
        /// Drops the list and marks the collection invalid; only the first call acts, and afterward
        /// CheckValid throws for every member.
        /// </summary>
        internal void Invalidate()
        {
            if (!_invalid)
            {
                _signatures = null;
                _invalid = true;
            }
        }
        #endregion Internals

        #region Privates

        /// <summary>
        /// Reads need only a valid collection, while writeRequest adds the read-only check.
        /// </summary>
        private void CheckValid(bool writeRequest)
        {
            if (_invalid)
            {
                throw new InvalidOperationException(SR.Get(SRID.InvalidCollection));
            }

            if (writeRequest && _readOnly)
            {
                throw new InvalidOperationException(SR.Get(SRID.ReadOnlyCollection));
            }
        }

        #endregion

        #region Public APIs

        /// <summary>
        /// Constructs a DigitalSignatureCollection object.
        /// </summary>
        public DigitalSignatureCollection()
        {
            // Starts empty and writable.
            _signatures = new ArrayList(0);
        }

        /// <summary>
        /// Constructs a DigitalSignatureCollection object with an initial number of signatures.
        /// </summary>
        /// <param name="count">number of signatures</param>
        public DigitalSignatureCollection(int count)
        {
            // count only sets the initial capacity; the list still starts empty.
            _signatures = new ArrayList(count);
        }

        /// <summary>
        /// Constructs a DigitalSignatureCollection object.
        /// </summary>
        /// <param name="readOnly">read only collection?</param>
        public DigitalSignatureCollection(bool readOnly)
        {
            _readOnly = readOnly;
            _signatures = new ArrayList(0);
        }

        /// <summary>
        /// Constructs a DigitalSignatureCollection object.
        /// </summary>
        /// <param name="signatures">a collection of signatures</param>
        /// <param name="readOnly">read only collection?</param>
        public DigitalSignatureCollection(ICollection signatures, bool readOnly)
        {
            if (signatures == null)
            {
                throw new ArgumentNullException("signatures");
            }

            _readOnly = readOnly;

            // Every item is checked before the list is built, so a wrong item throws before the
            // collection holds anything; null items are allowed.
            foreach (Object currentItem in signatures)
            {
                if ((currentItem != null) && (!(currentItem is DigitalSignature)))
                {
                    throw new ArrayTypeMismatchException(SR.Get(SRID.DigitalSignatureObjectExpected));
                }
            }

            _signatures = new ArrayList(signatures);
        }


        /// <summary>
        /// Constructs a DigitalSignatureCollection object.
        /// </summary>
        /// <param name="signatures">an array of signatures</param> 
        /// <param name="readOnly">read only collection?</param>
        public DigitalSignatureCollection(DigitalSignature[] signatures, bool readOnly)
        {
            if (signatures == null)
            {
                throw new ArgumentNullException("signatures");
            }

            _readOnly = readOnly;

            // No per-item check is needed because the array is typed, though null elements still
            // get in.
            _signatures = new ArrayList(signatures);
        }
        #endregion

        #region
        #region IList Implementation

        public bool IsFixedSize
        {
            get 
            { 
                CheckValid(false);
                // A read-only collection is also fixed-size, and a writable one can grow.
                return _readOnly; 
            }
        }

        public bool IsReadOnly
        {
            get 
            { 
                CheckValid(false);
                return _readOnly; 
            }
        }

        object IList.this[int index]
        {
            get 
            { 
                CheckValid(false);
                return _signatures[index]; 
            }

            set
            {
                CheckValid(true);

                // Null is refused here since it is not a DigitalSignature, whereas the typed
                // indexer accepts null.
                if (!(value is DigitalSignature))
                {
                    throw new ArrayTypeMismatchException(SR.Get(SRID.DigitalSignatureObjectExpected));
                }

                _signatures[index] = value;
            }
        }

        public DigitalSignature this[int index]
        {
            get 
            {
                CheckValid(false);
                return (DigitalSignature) _signatures[index]; 
            }
            set
            {
                CheckValid(true);
                // The parameter type already ensures a DigitalSignature; null is accepted here.
                _signatures[index] = value;
            }
        }


        /// <summary>
        /// Implements IList.Contains
        /// </summary>
        public bool Contains(Object value)
        {
            CheckValid(false);
            return _signatures.Contains(value);
        }
        
        /// <summary>
        /// Implements IList.IndexOf
        /// </summary>
        public int IndexOf(Object value)
        {
            CheckValid(false);
            return _signatures.IndexOf(value);
        }

        public int Add(Object value)
        {
            CheckValid(true);

            // Add and Insert both refuse null and any value that is not a DigitalSignature.
            if (!(value is DigitalSignature))
            {
                throw new ArrayTypeMismatchException(SR.Get(SRID.DigitalSignatureObjectExpected));
            }

            return _signatures.Add(value);
        }

        public void Clear()
        {
            CheckValid(true);
            _signatures.Clear();
        }

        public void Insert(int index, Object value)
        {
            CheckValid(true);

            if (!(value is DigitalSignature))
            {
                throw new ArrayTypeMismatchException(SR.Get(SRID.DigitalSignatureObjectExpected));
            }

            _signatures.Insert(index, value);
        }


        public void Remove(Object value)
        {
            CheckValid(true);
            _signatures.Remove(value);
        }


        public void RemoveAt(int index)
        {
            CheckValid(true);
            _signatures.RemoveAt(index);

        }
        
        #endregion IList Implementation

        #region ICollection Implementation

        public int Count
        {
            get 
            { 
                CheckValid(false);
                return _signatures.Count; 
            }
        }

        public bool IsSynchronized
        {
            get
            {
                CheckValid(false);
                // Reports false, as the list is not guarded, and uses the collection itself as
                // SyncRoot.
                return false;
            }
        }

        public object SyncRoot
        {
            get 
            {
                CheckValid(false);
                return this;
            }
        }
        
        public void CopyTo(Array array, int index)
        {
            CheckValid(false);
            _signatures.CopyTo(array, index);
        }
        
        public void CopyTo(DigitalSignature[] array, int index)
        {
            CheckValid(false);
            _signatures.CopyTo(array, index);
        }
        #endregion ICollection Implementation

        #region IEnumerable Implementation

        public IEnumerator GetEnumerator()
        {
            CheckValid(false);
            return _signatures.GetEnumerator();
        }

        #endregion IEnumerable Implementation

        #endregion 

        #region Private Members

        /// <summary>
        /// Set to null by Invalidate; CheckValid stops any use of it after that.
        /// </summary>
        private ArrayList _signatures;
        private bool _invalid;
        private bool _readOnly;
        #endregion
    }
}
