/*
 * Coordinates digital signatures held in a storage container. Each signature is a stream named
 * after its Guid inside a Signatures storage, and two persisted maps tie them together:
 * SigAssemblyMap records which processor made each Guid's signature, and ReferenceSignatureMap
 * records the references each Guid covers. Reads go through EnsureSignatures, which on first use
 * builds a Guid-keyed dictionary of DigitalSignature objects from those maps. Sign appends map
 * entries, writes the signature through a processor created by LoadSignatureProcessor, and rolls
 * those entries back if signing fails. Apart from the constructor and Dispose, members check for
 * disposal, the public methods also run VerifyFormat, and writers reject read-only containers;
 * collections and signatures handed out are tracked so changes can invalidate or dispose them.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Runtime.Serialization;
using MS.Internal.CompoundFile; // ReferenceStream, ReferenceSignatureMap, 
// MS.Internal.CompoundFile.ReferenceSignatureMapEntry, SigAssemblyMapEntry, SigAssemblyMap

namespace System.IO.CompoundFile
{
    /// <summary>
    /// The DigitalSignatureManager class provides
    /// the means to sign, verify and clear signatures stored in a container.
    /// </summary>
    public class DigitalSignatureManager : MarshalByRefObject, IDisposable
    {
        #region API
        /// <summary>
        /// </summary>
        public enum DigitalSignatureProcessor
        {
            /// <summary>
            /// W3C format XmlDigitalSignatureProcessor
            /// </summary>
            Xml
        }

        /// <summary>
        /// Handler called for each signature that fails verification.
        /// Returns true to continue verifying, false to stop.
        /// </summary>
        public delegate bool InvalidSignatureHandler(DigitalSignature invalidSignature, DigitalSignature.VerifyResult result);

        /// <summary>
        /// Identifies the processor type which created the signature stream.
        /// </summary>
        public enum SignatureProcessorNameType
        {
            /// <summary>
            /// </summary>
            Opaque
        }

        /// <summary>
        /// Returns the total number of signatures in a container
        /// </summary>
        public int SignatureCount
        {
            get
            {
                CheckDisposed();
                // Loads the signatures on first use. False means there is no signature storage,
                // only blanked map entries, or an empty loaded dictionary; the count is then 0,
                // and the dictionary is not touched because it may still be null.
                if (EnsureSignatures() == true)
                {
                    Debug.Assert(_signatureDictionary.Values.Count >= 0, "Dictionary count should be >= 0");
                    return _signatureDictionary.Values.Count;
                }
                return 0;
            }
        }

        /// <summary>
        /// This method returns all signatures in the container.
        /// </summary>
        public DigitalSignatureCollection Signatures
        {
            get
            {
                CheckDisposed();
                // The collection is built once and reused until Sign, RemoveSignature or
                // RemoveAllSignatures drop it through InvalidateAllCollections. The next read then
                // rebuilds it from the current dictionary.
                if (_returnedCollection == null)
                {
                    if (EnsureSignatures() == true)
                    {
                        _returnedCollection = new DigitalSignatureCollection(_signatureDictionary.Values, true);
                    }
                    else
                    {
                        // With no signatures the property returns an empty collection, never null.
                        _returnedCollection = new DigitalSignatureCollection(true);
                    }
                }
                return _returnedCollection;
            }
        }

        /// <summary>
        /// Invalidate is called on the cached collection before the field is cleared, so the next
        /// Signatures read builds a fresh one.
        /// </summary>
        private void InvalidateAllCollections()
        {
            if (_returnedCollection != null)
            {
                _returnedCollection.Invalidate();
                _returnedCollection = null;
            }
        }

        /// <summary>
        /// Disposes every loaded signature and forgets the dictionary, forgets the signatures
        /// handed out by GetSignature, and drops the cached collection. The next read reloads
        /// everything from storage.
        /// </summary>
        private void InvalidateAll()
        {
            DisposeAllSignatures();
            if (_returnedSignatures != null)
            {
                // Only clears the list here. The entries are the dictionary's own instances, which
                // DisposeAllSignatures has just disposed.
                _returnedSignatures.Clear();
            }
            InvalidateAllCollections();
        }

        /// <summary>
        /// Called by RemoveSignature before the signature stream is deleted. It disposes and
        /// forgets the first match found walking backwards, then drops the cached collection
        /// whether or not a match was found.
        /// </summary>
        private void Invalidate(string id)
        {
            if (id == null)
            {
                throw new ArgumentNullException("id");
            }

            if (_returnedSignatures != null)
            {
                // Walking from the end keeps RemoveAt from shifting entries that have not been
                // visited yet.
                for (int i = _returnedSignatures.Count - 1; i >= 0; i--)
                {
                    if (((DigitalSignature)_returnedSignatures[i]).Identifier.Equals(id))
                    {
                        ((DigitalSignature)_returnedSignatures[i]).Dispose();
                        _returnedSignatures.RemoveAt(i); // No need to dispose the signature
                        break;
                    }
                }
            }
            InvalidateAllCollections();
        }

        private void CheckDisposed()
        {
            // Dispose sets _baseContainer to null, so every later call through here throws
            // ObjectDisposedException.
            if (_baseContainer == null)
            {
                throw new ObjectDisposedException("DigitalSignatureManager");
            }
        }

        /// <summary>
        /// Every dictionary value is a DigitalSignature, since EnsureSignatures and Sign add
        /// nothing else. Setting the field to null marks the signatures as not loaded, so
        /// EnsureSignatures rebuilds them from storage.
        /// </summary>
        private void DisposeAllSignatures()
        {
            if (_signatureDictionary != null)
            {
                DigitalSignature digitalSignature;
                foreach (DictionaryEntry item in _signatureDictionary)
                {
                    digitalSignature = item.Value as DigitalSignature;
                    digitalSignature.Dispose();
                }
                _signatureDictionary = null;
            }
        }

        /// <summary>
        /// Dispose pattern
        /// </summary>
        void IDisposable.Dispose()
        {
            // A second Dispose finds _baseContainer null and does nothing.
            if (_baseContainer != null)
            {
                if (_versionStream != null)
                {
                    // Closes the version stream that has been kept open since LoadVersion or the
                    // first signing.
                    _versionStream.Close();
                    _versionStream = null;
                }
                InvalidateAll();
                _returnedSignatures = null;
                _returnedCollection = null;
                _sigAssemblyMap = null;
                _refSignatureMap = null;
                // Cleared last. From this point CheckDisposed fails for every public call.
                _baseContainer = null;
                _containerFormatVersion = null;
            }
        }

        /// <summary>
        /// The constructor
        /// </summary>
        /// <param name="container"></param>
        public DigitalSignatureManager(StorageRoot container)
        {
            if (container == null)
            {
                throw new ArgumentNullException("container");
            }

            // Bail here since there can't possibly be any signatures in an non-existent
            // container.
            if (container.Exists == false)
                throw new FileNotFoundException();

            // A container opened read-only makes Sign and both remove methods throw. It also makes
            // the version and map streams open with read access.
            _readOnly = container.OpenAccess == FileAccess.Read ? true : false;
            _baseContainer = container;
            // Reads the stored format version up front, so VerifyFormat can reject an unreadable
            // or non-updatable container before any signature work starts.
            LoadVersion();
        }

        private void LoadVersion()
        {
            // Without a version stream, _containerFormatVersion stays null and VerifyFormat lets
            // every operation through.
            StreamInfo versionStreamInfo = new StreamInfo(_baseContainer, SigVersionStreamPath);
            if (versionStreamInfo.Exists == true)
            {
                // The stream is kept open in _versionStream for the manager's lifetime, and
                // CreateSignatureStream later rewrites it in place.
                _versionStream = versionStreamInfo.Open(
                    FileMode.Open,
                    _readOnly ? FileAccess.Read : FileAccess.ReadWrite);

                int featureVersion;
                // Only the returned FormatVersion is kept; the feature version read alongside it
                // is discarded.
                _containerFormatVersion = FormatVersion.Read(_versionStream, out featureVersion);
            }
        }

        private void VerifyFormat(bool forWrite)
        {
            // forWrite selects the update test, used by Sign and the remove methods; readers use
            // the read test. Both compare the stored version with the 1.0 tuple and throw
            // SerializationException on failure.
            if (_containerFormatVersion != null)
            {
                if (forWrite)
                {
                    if (_containerFormatVersion.IsUpdatableBy(_versionTuple) == false)
                    {
                        throw new SerializationException(SR.Get(SRID.NotUpdatableByVersion,
                                                                _versionTuple.ToString(),
                                                                "DigitalSignatureManager"));
                    }
                }
                else
                {
                    if (_containerFormatVersion.IsReadableBy(_versionTuple) == false)
                    {
                        throw new SerializationException(SR.Get(SRID.NotReadableByVersion,
                                                                _versionTuple.ToString(),
                                                                "DigitalSignatureManager"));
                    }
                }
            }
        }

        //  The SigAssemblyMap and RefSigMap must be loaded in order to process signatures
        //
        private void EnsureMapsAvailable()
        {
            // Both maps are created and loaded together, but the test looks only at
            // _sigAssemblyMap. RemoveAllSignatures sets both to null so the next call loads them
            // again from whatever storage remains.
            if (_sigAssemblyMap == null)
            {
                _sigAssemblyMap = new SigAssemblyMap(_baseContainer, SigAssemblyMapStreamPath, _readOnly);
                _refSignatureMap = new ReferenceSignatureMap(_baseContainer, RefSigMapStreamPath, _readOnly);

                _sigAssemblyMap.Load();
                _refSignatureMap.Load();
            }
        }

        /// <summary>
        /// Builds _signatureDictionary on first use. For each SigAssemblyMap entry with a non-empty
        /// Guid, it checks that the signature stream exists, gathers that Guid's references from
        /// the reference map and creates a DigitalSignature. It returns true when at least one such
        /// entry exists; once the dictionary is built, later calls only test its count and do not
        /// read storage again.
        /// </summary>
        private bool EnsureSignatures()
        {
            bool anyValidSigs = false;
            if (_signatureDictionary == null)
            {
                StorageInfo storageInfo = new StorageInfo(_baseContainer, DigitalSignatureStorageName);
                // Without the DigitalSignature storage there is nothing to load. The dictionary
                // stays null, so every later call checks storage again.
                if (storageInfo.Exists)
                {
                    EnsureMapsAvailable();

                    StorageInfo sigStorageInfo = new StorageInfo(storageInfo, SigStorageName);

                    IEnumerator sigMapEnumeration = _sigAssemblyMap.GetEnumerator();

                    while (sigMapEnumeration.MoveNext())
                    {
                        SigAssemblyMapEntry samEntry = (SigAssemblyMapEntry)sigMapEnumeration.Current;
                        // An empty Guid marks an entry blanked by SigAssemblyMap.Remove. Such
                        // entries are skipped and do not count as signatures.
                        if (samEntry.SigGuid.Equals(Guid.Empty) == false)
                        {
                            anyValidSigs = true;
                            Guid sigStreamGuid = samEntry.SigGuid;
                            // The stream name is the Guid in "N" form. The Guid is already
                            // non-empty here, so SignatureName keeps it.
                            StreamInfo sigStreamInfo = new StreamInfo(sigStorageInfo, SignatureName(ref sigStreamGuid));
                            if (sigStreamInfo.Exists == false)
                            {
                                // A map entry without its stream means the map and the storage
                                // disagree. Loading stops with an exception instead of returning a
                                // partial set.
                                throw new SerializationException(SR.Get(SRID.DigitalSignatureInformationCorrupt));
                            }

                            IEnumerator refMapEnumeration = _refSignatureMap.GetEnumerator(samEntry.SigGuid);

                            // A fresh writable collection, filled with the references in the order
                            // the reference map enumerates them for this Guid.
                            CompoundFileReferenceCollection sigReferenceCollection = new CompoundFileReferenceCollection();
                            while (refMapEnumeration.MoveNext())
                            {
                                sigReferenceCollection.Add(refMapEnumeration.Current);
                            }

                            // Currently the only type of signature processor supported is the internal assembly,
                            // so for now we can use that type to determine which signature processor to use. When
                            // more signature processor types are supported we should use the signature processor
                            // name to determine the type of a specific signature processor.
                            DigitalSignatureProcessor sigProcessor;
                            // Only an Opaque entry whose processor name contains the checked
                            // substring maps to the Xml processor. Sign records the processor
                            // assembly's full name there, and this test reads it back.
                            if (   (samEntry.ProcessorType == SignatureProcessorNameType.Opaque)
                                && (samEntry.ProcessorName.IndexOf(Assembly.GetExecutingAssembly().GetName().Name) != -1))
                            {
                                sigProcessor = DigitalSignatureProcessor.Xml;
                            }
                            else
                            {
                                // Any other entry ends the whole load, so one unrecognized entry
                                // keeps every signature from loading.
                                throw new CryptographicException(SR.Get(SRID.UnknownSignatureHandlerType));
                            }

                            DigitalSignature signature = new DigitalSignature(
                                                                _baseContainer,
                                                                sigStreamInfo,
                                                                sigReferenceCollection,
                                                                sigProcessor);

                            if (_signatureDictionary == null)
                            {
                                // Created lazily, so a storage whose entries are all blanked
                                // leaves the dictionary null and the method returns false.
                                _signatureDictionary = new HybridDictionary();
                            }

                            // HybridDictionary.Add throws ArgumentException if two map entries
                            // carry the same Guid.
                            _signatureDictionary.Add(samEntry.SigGuid, signature);
                        }
                    }
                }
            }
            else
            {
                // The dictionary is already loaded, so the result is true exactly when at least
                // one signature is in memory.
                anyValidSigs = (_signatureDictionary.Count > 0);
            }
            return anyValidSigs;
        }

        /// <summary>
        /// The "N" format gives 32 hexadecimal digits with no hyphens, braces or parentheses.
        /// </summary>
        internal static readonly string GuidStorageFormatString = "N";
        private string SignatureName(ref Guid guid)
        {
            // An empty Guid is replaced with a new one and written back through ref. Sign passes
            // Guid.Empty to get a fresh Guid and its name in one step, while RemoveSignature
            // passes a parsed Guid and gets its existing name. For example,
            // 00112233-4455-6677-8899-aabbccddeeff becomes "00112233445566778899aabbccddeeff".
            if (guid == Guid.Empty)
            {
                guid = Guid.NewGuid();
            }
            string sigName = guid.ToString(GuidStorageFormatString, null);
            return sigName;
        }

        private StreamInfo CreateSignatureStream(string signatureName)
        {
            // Makes sure the Signatures storage exists and writes the format version. It then
            // returns an unopened StreamInfo for the new signature, which the caller opens.
            StorageInfo sigStorageInfo = new StorageInfo(_baseContainer, SigStoragePath);
            if (sigStorageInfo.Exists == false)
            {
                sigStorageInfo.Create();
            }

            // Keep a version stream around for validity
            // for the life of this object
            //
            if (_versionStream == null)
            {
                // The first signing on a container that has no version stream creates the stream.
                // Unless a version was read earlier, it also creates a 1.0 FormatVersion tagged
                // with featureIdentifier.
                StreamInfo versionStreamInfo = new StreamInfo(_baseContainer, SigVersionStreamPath);
                _versionStream = versionStreamInfo.Open(
                        FileMode.Create,
                        FileAccess.ReadWrite);
                if (_containerFormatVersion == null)
                {
                    _containerFormatVersion = new FormatVersion(featureIdentifier, _versionTuple, _versionTuple, _versionTuple);
                }
            }
            else
            {
                // An existing stream is rewound so the version is written over the same bytes
                // instead of being appended.
                _versionStream.Seek(0, SeekOrigin.Begin);
            }

            _containerFormatVersion.Write(_versionStream);
            // Flushed at once, so the version is in storage before the signature itself is
            // written.
            _versionStream.Flush();

            StreamInfo sigStreamInfo = new StreamInfo(sigStorageInfo, signatureName);
            return sigStreamInfo;
        }

        internal static ISignatureProcessor LoadSignatureProcessor(DigitalSignatureProcessor type)
        {
            string name;
            // Returns the processor, or null if it could not be created; the assembly-name output
            // is discarded.
            return LoadSignatureProcessor(type, out name); // make sure we can load the signature processor
        }

        /// <summary>
        /// method to load the signature processor
        /// </summary>
        /// <param name="type">type</param>
        /// <param name="signatureProcessorAssemblyNameString">string</param>
        static private ISignatureProcessor LoadSignatureProcessor(DigitalSignatureProcessor type,
                                                                  out string signatureProcessorAssemblyNameString)
        {
            // For Xml, creates the XmlDigitalSignatureProcessor type from this same assembly
            // through a public parameterless constructor. It also reports that assembly's full
            // name, which Sign stores in the new map entry.
            signatureProcessorAssemblyNameString = null;
            ISignatureProcessor signatureProcessor = null;
            switch (type)
            {
                case DigitalSignatureProcessor.Xml:
                    // Create a WindowsBase defined instance of a signature processor.
                    Assembly xmlSigAssembly = Assembly.GetExecutingAssembly();
                    Debug.Assert(xmlSigAssembly != null);
                    // Assembly.CreateInstance returns null when the type is not found, and Sign
                    // turns that null into FileNotFoundException.
                    signatureProcessor = (ISignatureProcessor)xmlSigAssembly.CreateInstance(
                                                                "System.IO.CompoundFile.XmlDigitalSignatureProcessor",
                                                                false,
                                                                System.Reflection.BindingFlags.Instance |
                                                                System.Reflection.BindingFlags.Public,
                                                                null,
                                                                null,
                                                                null,
                                                                null);
                    signatureProcessorAssemblyNameString = xmlSigAssembly.FullName;
                    break;
                default:
                    // Any value other than Xml, such as an integer cast to the enum, throws here.
                    throw new ArgumentException(SR.Get(SRID.UnknownSignatureHandlerType));
            }
            return signatureProcessor;
        }

        private X509Certificate2 PromptForSignature(IntPtr hwndParent)
        {
            // Shows a single-selection dialog over the current user's personal store. It returns
            // the chosen certificate, or null when the user cancels or no certificate is offered.
            X509Certificate2 signingCert = null;

            // "My" is the current user's personal certificate store. OpenExistingOnly throws
            // instead of creating the store when it is missing.
            X509Store storeMy = new X509Store("My", StoreLocation.CurrentUser);
            storeMy.Open(OpenFlags.OpenExistingOnly);

            X509Certificate2Collection certCollection = storeMy.Certificates;
            // The certificates are narrowed in steps: first to those valid at this moment, then to
            // those whose key usage includes digital signatures.
            X509Certificate2Collection validCollection = certCollection.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
            X509Certificate2Collection enhKeyUsageCollection = validCollection.Find(X509FindType.FindByKeyUsage, X509KeyUsageFlags.DigitalSignature, false);

            // If the signing cert doesn't have an associated private key, remove it
            for (int index = enhKeyUsageCollection.Count - 1; index >= 0; index--)
            {
                // Walking backwards lets RemoveAt run without skipping the item that slides into
                // the freed position.
                if (enhKeyUsageCollection[index].PrivateKey == null)
                {
                    enhKeyUsageCollection.RemoveAt(index);
                }
            }

            // Only certificates that passed all three filters appear in the dialog.
            validCollection = enhKeyUsageCollection.Select(
                SR.Get(SRID.CertSelectionDialogTitle),
                SR.Get(SRID.CertSelectionDialogMessage),
                X509SelectionFlag.SingleSelection,
                hwndParent);

            // An empty selection covers both a cancelled dialog and an empty list.
            if (validCollection.Count > 0)
            {
                signingCert = validCollection[0];
            }
            return signingCert;
        }

        /// <summary>
        /// The Sign method takes an array of references.
        /// The array and all the references must be non-null, non-empty values.
        /// The references are copied into a collection.
        /// Signing cert specifies the X509 certificate to stamp onto the signature as valid signer.
        /// If the SigningCert is null, a dialog will be displayed and the user can select
        /// the cert that will be used to sign the document.
        /// Input byte array can be used for any metadata the user would like to attach to the signature.
        /// This method adds a new signature to the container. If the container was previously signed,
        /// the signatures will be added to the previous signatures
        /// Every call to sign will result in a new signature stamped onto the package.
        /// The return value is true if the Sign operation was successful false if it failed 
        /// </summary>
        /// <param name="sigProcessor">The type of signature processor.</param>
        /// <param name="references">A non-null, non-empty array of references.</param>
        /// <param name="signer">An X509 certificate to stamp the signature with as valid signer.</param>
        /// <param name="signatureMetadata">A byte array of metadata the user would like to associate with the signature.</param>
        /// <param name="signAllExistingSignatures">Specifies whether or not the new signature should be linked against existing signatures.</param>
        /// <param name="parentWindow">An optional handle to a parent window for UI.</param>
        /// <exception cref="System.ArgumentNull, System.ArgumentException">If any arguments are not valid.</exception>
        public bool Sign(DigitalSignatureProcessor sigProcessor,
                         CompoundFileReference[] references,
                         X509Certificate2 signer,
                         byte[] signatureMetadata,
                         bool signAllExistingSignatures,
                         IntPtr parentWindow)
        {
            // Only the array itself is checked here. Its null elements pass the collection
            // constructor and are rejected later by the collection-based Sign overload.
            if (references == null)
            {
                throw new ArgumentNullException("references");
            }

            // The array is copied into a new collection, so later changes to the caller's array do
            // not affect the signature.
            return Sign(sigProcessor, new CompoundFileReferenceCollection(references), signer,
                            signatureMetadata, signAllExistingSignatures, parentWindow);
        }

        /// <summary>
        /// The Sign method takes an CompoundFileReference.
        /// The reference must be a non-null value.
        /// Key specifies the key to sign the references with. If the key is null, a dialog will be displayed
        /// the user can select the certificate using.
        /// Input byte array can be used for any metadata the user would like to attach to the signature.
        /// This method adds a new signature to the container. If the container was previously signed,
        /// the signatures will be added to the previous signatures
        /// Every call to sign will result in a new signature stamped onto the package.
        /// The return value is true if the Sign operation was successful false if it failed 
        /// </summary>
        /// <param name="sigProcessor">The type of signature processor.</param>
        /// <param name="reference">A non-null reference.</param>
        /// <param name="signer">An X509 certificate to stamp the signature with as valid signer.</param>
        /// <param name="signatureMetadata">A byte array of metadata the user would like to associate with the signature.</param>
        /// <param name="signAllExistingSignatures">Specifies whether or not the new signature should be linked against existing signatures.</param>
        /// <param name="parentWindow">An optional handle to a parent window for UI.</param>
        /// <exception cref="System.ArgumentNull, System.ArgumentException">If any arguments are not valid.</exception>
        public bool Sign(DigitalSignatureProcessor sigProcessor,
                         CompoundFileReference reference,
                         X509Certificate2 signer,
                         byte[] signatureMetadata,
                         bool signAllExistingSignatures,
                         IntPtr parentWindow)
        {
            if (reference == null)
            {
                throw new ArgumentNullException("reference");
            }

            // Wraps the single reference in a one-item collection so all overloads share one
            // signing path.
            CompoundFileReferenceCollection refs = new CompoundFileReferenceCollection(1);
            refs.Add(reference);

            return Sign(sigProcessor, refs, signer, signatureMetadata, signAllExistingSignatures, parentWindow);
        }

        /// <summary>
        /// The Sign method takes a collection of references.
        /// The collection must be non-null, non-empty value. Each of the
        /// references in the collection must be a valid part of this ICFC.
        /// Key specifies the key to sign the references with. If the key is null, a dialog will be displayed
        /// the user can select the certificate using.
        /// Input byte array can be used for any metadata the user would like to attach to the signature.
        /// This method adds a new signature to the container. If the container was previously signed,
        /// the signatures will be added to the previous signatures
        /// Every call to sign will result in a new signature stamped onto the package.
        /// The return value is true if the Sign operation was successful false if it failed 
        /// </summary>
        /// <param name="sigProcessor">The type of signature processor.</param>
        /// <param name="references">A non-null, non-empty array of references.</param>
        /// <param name="signer">An X509 certificate to stamp the signature with as valid signer.</param>
        /// <param name="signatureMetadata">A byte array of metadata the user would like to associate with the signature.</param>
        /// <param name="signAllExistingSignatures">Specifies whether or not the new signature should be linked against existing signatures.</param>
        /// <param name="parentWindow">An optional handle to a parent window for UI.</param>
        /// <exception cref="System.ArgumentNull, System.ArgumentException">If any arguments are not valid.</exception>
        /// <returns>True if a new signature was created or false if the operation failed.</returns>
        /// <returns>False if the user cancels the operation.</returns>
        public bool Sign(DigitalSignatureProcessor sigProcessor,
                         CompoundFileReferenceCollection references,
                         X509Certificate2 signer,
                         byte[] signatureMetadata,
                         bool signAllExistingSignatures,
                         IntPtr parentWindow)
        {
            // Set when the processor reports failure or throws. It drives the rollback in the
            // finally block and the negated return value.
            bool reverted = false;

            if (references == null)
            {
                throw new ArgumentNullException("references");
            }

            // The argument check runs first, so a null collection passed to a disposed manager
            // reports ArgumentNullException.
            CheckDisposed();

            if (_readOnly)
            {
                throw new InvalidOperationException(SR.Get(SRID.CannotSignReadOnlyFile));
            }

            // Make sure we can write to this container
            VerifyFormat(true);

            // If there is no signer specified prompt for the signer
            if (signer == null)
            {
                // Call Crypto API function to display simple cert selection dialog to user
                // Store the selected cert in the signer variable
                signer = PromptForSignature(parentWindow);

                // If the user ultimately cancels out of the dialog or if the user
                // has no available certificates, return without signing.
                if (signer == null)
                {
                    // This return happens before any map or stream is touched, so a cancelled
                    // dialog leaves the container unchanged.
                    return false;
                }
            }

            // Ensure the xml maps are available do this call before doing anything
            EnsureMapsAvailable();

            Guid sigStreamGuid = Guid.Empty;
            // Passing Guid.Empty makes SignatureName create the new signature's Guid in
            // sigStreamGuid together with its stream name.
            string sigStreamName = SignatureName(ref sigStreamGuid);

            // Make a copy and release the icfr references to allow StorageRoot to be collected once the user has
            //  finished with the collection
            // If previous signatures need to be included, iterate through the storage and add those
            CompoundFileReferenceCollection referencesCopy = new CompoundFileReferenceCollection(references);
            references = null;

            if (signAllExistingSignatures == true)
            {
                StorageInfo sigStorage = new StorageInfo(_baseContainer, SigStoragePath);
                if (sigStorage.Exists == true)
                {
                    // Need to sort each storage for to construct a predictable reference collection
                    IEnumerator enumerator = sigStorage.GetEnumerator();
                    // Streams are added by name into a SortedList, so every run lists existing
                    // signature streams in the same order whatever order storage enumeration
                    // gives.
                    SortedList sortedList = new SortedList();
                    while (enumerator.MoveNext() == true)
                    {
                        StreamInfo si = enumerator.Current as StreamInfo;
                        if (si == null)
                        {
                            // Anything in the Signatures storage that is not a stream, such as a
                            // sub-storage, is treated as corruption.
                            throw new ApplicationException(SR.Get(SRID.DigitalSignatureStorageCorrupt));
                        }
                        sortedList.Add(si.Name, si);
                    }

                    IDictionaryEnumerator sortedListEnumerator = sortedList.GetEnumerator();
                    while (sortedListEnumerator.MoveNext())
                    {
                        DictionaryEntry entry = (DictionaryEntry)sortedListEnumerator.Current;
                        StreamInfo si = (StreamInfo)entry.Value;
                        // Each existing signature stream becomes a reference by storage path and
                        // name, so the new signature covers the earlier ones.
                        referencesCopy.Add(new CompoundFileStreamReference(sigStorage.FullName, si.Name));
                    }
                }
            }

            // Make sure that the reference collection isn't empty
            if (referencesCopy.Count == 0)
            {
                // Checked only after existing signatures are added. With signAllExistingSignatures
                // true and, say, two stored signature streams, an empty caller collection still
                // yields two references and signing continues.
                throw new ArgumentException(SR.Get(SRID.NothingToSign), "references");
            }

            // Create the processor used to generate the signature
            string signatureProcessorAssemblyNameString;
            ISignatureProcessor signatureProcessor = LoadSignatureProcessor(
                                                                sigProcessor,
                                                                out signatureProcessorAssemblyNameString);
            // LoadSignatureProcessor yields null when the processor type cannot be created from
            // the assembly.
            if (signatureProcessor == null)
            {
                // If the signature processor could not be loaded, exit since the
                // signature cannot be created.
                throw new FileNotFoundException(SR.Get(SRID.DigitalSignatureHandlerLoadFailure));
            }

            // Create the signature map entry mapping the serializationAssembly to the guid
            SigAssemblyMapEntry sigMapEntry = new SigAssemblyMapEntry(
                                    sigStreamGuid,
                                    DigitalSignatureManager.SignatureProcessorNameType.Opaque,
                                    signatureProcessorAssemblyNameString);
            // Add it to the sigAssemblyMap
            int refEntry = _sigAssemblyMap.Add(sigMapEntry, false);

            // Add throws if this Guid is already mapped. The index it returns becomes a reference
            // into the map stream, so the signature also covers its own map entry, processor name
            // included.
            CompoundFileReference sigReference = new CompoundFileIndexReference(SigAssemblyMapStreamPath, refEntry);
            referencesCopy.Add(sigReference);

            // Now put it into the section map
            for (int i = 0; i < referencesCopy.Count; i++)
            {
                // Nulls, which the collection types accept, are rejected here while each reference
                // is recorded in the reference map under the new Guid.
                if (referencesCopy[i] == null)
                {
                    // The map entries made for this signature are taken back before the throw.
                    _sigAssemblyMap.Remove(sigStreamGuid);
                    _refSignatureMap.Remove(sigStreamGuid);
                    throw new ArgumentException(SR.Get(SRID.NullCompoundFileReference), "references");
                }
                _refSignatureMap.Add(sigStreamGuid, referencesCopy[i]);
            }

            // Create the signature data which is going to be written to stream
            Stream refStream = new ReferenceStream(_baseContainer, referencesCopy);

            // Create the signature stream
            StreamInfo sigStreamInfo = CreateSignatureStream(sigStreamName);
            // FileMode.Create gives an empty stream even if a stream with this name already
            // exists.
            Stream sigStream = sigStreamInfo.Open(FileMode.Create, FileAccess.ReadWrite);

            // The processor receives no transforms.
            string[] transforms = null;
            try
            {
                // Before calling sign, the map must be flushed
                _sigAssemblyMap.Flush(false);

                // Only the signer certificate's raw bytes go to the processor. A false result
                // counts as failure and triggers the same rollback as an exception.
                reverted = (!signatureProcessor.Sign(refStream,
                                            sigStream,
                                            signer.GetRawCertData(), // Only signer's cert is stamped in the signature
                                            transforms,
                                            signatureMetadata
                                            ));
            }
            catch (Exception exc) // Used only for revert operations
            {
                reverted = true;
                // The exception is rethrown after the flag is set, so the finally block still
                // rolls back.
                throw exc;
            }
            finally
            {
                // If sign operation was unsuccessful revert
                if (reverted)
                {
                    // The signature stream is closed first, then deleted if it exists.
                    sigStream.Close();

                    if (sigStreamInfo.Exists)
                    {
                        sigStreamInfo.Delete();
                    }
                    // Interior map will be cleared when the sig map is loaded again
                    _sigAssemblyMap.Remove(sigStreamGuid);
                    // The map entry is removed and the map rewritten, so the stored map matches
                    // its state before this call.
                    _sigAssemblyMap.Flush(false);

                    // The Guid's references leave only the in-memory reference map; the flush
                    // after the finally block writes that change out.
                    _refSignatureMap.Remove(sigStreamGuid);
                }
                // The reference stream is closed on every path, success or failure.
                refStream.Close();
            }

            // Write out the signature reference map
            _refSignatureMap.Flush(false);

            // Nothing is added on failure. On success, the new signature joins the dictionary only
            // if it is already loaded; otherwise EnsureSignatures finds it in the maps later.
            if (!reverted)
            {
                // Add the signature to the collection in memory
                if (_signatureDictionary != null)
                {
                    // referencesCopy, not the caller's collection, becomes the signature's
                    // reference list, including the added map-entry reference.
                    DigitalSignature signedDoc = new DigitalSignature(_baseContainer, sigStreamInfo, referencesCopy, sigProcessor);
                    _signatureDictionary.Add(sigMapEntry.SigGuid, signedDoc);
                }

                // Invalidate collections that we may have returned to the user.
                InvalidateAllCollections();
            }
            // Returns true for a written signature and false when the processor reported failure.
            return !reverted;
        }

        /// <summary>
        /// The IsSigned method returns true when any signed parts have been detected
        /// in the container. The method does not indicate whether these signatures are valid.
        /// For more reliable validation, use Verify.
        /// </summary>
        /// <returns>True if any signed parts are in the container.</returns>
        public bool IsSigned()
        {
            // Check the xml maps for entries
            CheckDisposed();

            // Make sure we can read this container
            VerifyFormat(false);
            // Get all signatures and see if any exist
            return EnsureSignatures();
        }

        /// <summary>
        /// The VerifySignature method attempts to perform a complete signature
        /// verification on every signature contained in the container. A verification
        /// callback can be passed in to monitor signature progress
        /// and select a handler for invalid signatures.
        /// A complete verification means we check the signature, the timestamps (if any)
        /// and the cert chain. For less expensive validation, another method should be used.
        /// The return value read as follows:
        ///   Success:      All signatures verified.
        ///   Failure:      A signature was invalidated.
        ///   CertRevoked:  A signer cert was revoked.
        ///   CertsMissing: The signer cert could not be re-created from the signature.
        /// After each invalid signature, the callback is invoked, giving the user a chance
        /// to take some action (possibly deleting the invalid signature from the container).
        /// The return value indicates if we should continue verifying signatures or if we
        /// should stop.
        /// </summary>
        /// <param name="invalidSignatureHandler">A delegate to handle invalid signatures</param>
        /// <returns> True if all signatures passed, false if failed. </returns>
        /// <exception cref="System.InvalidOperationException">If the container is not currently signed.</exception>
        public DigitalSignature.VerifyResult VerifySignatures(InvalidSignatureHandler invalidSignatureHandler, bool verifySignatureOnly)
        {
            CheckDisposed();
            // Ensure that we can read this container
            VerifyFormat(false);

            if (EnsureSignatures() == false)
            {
                // Having no signatures at all is an error here, not a success.
                throw new InvalidOperationException(SR.Get(SRID.NoSignaturesInFile));
            }
            // Starts at Success and takes each failing result as it comes, so the returned value
            // is the last failure seen. For example, if A fails with CertRevoked, B passes and C
            // fails with Failure, and the handler always returns true, the result is Failure.
            DigitalSignature.VerifyResult overall = DigitalSignature.VerifyResult.Success;
            DigitalSignature digitalSignature;
            DigitalSignature.VerifyResult result;

            // A copy is walked, so the handler may remove the signature it is told of.
            DictionaryEntry[] entries = new DictionaryEntry[_signatureDictionary.Count];
            _signatureDictionary.CopyTo(entries, 0);
            foreach (DictionaryEntry entry in entries)
            {
                digitalSignature = entry.Value as DigitalSignature;

                // verifySignatureOnly is passed unchanged to each DigitalSignature.Verify call.
                result = digitalSignature.Verify(verifySignatureOnly);

                if (result != DigitalSignature.VerifyResult.Success)
                {
                    // bubble the error code to the top level
                    overall = result;

                    // Check with callback to see if we should stop verifying
                    if (invalidSignatureHandler == null ||
                        invalidSignatureHandler(digitalSignature, result) == false)
                    {
                        // Without a handler, verification stops at the first failure; a handler
                        // that returns false also stops it.
                        break;
                    }
                }
            }

            return overall;
        }


        /// <summary>
        /// This method searches for a specific signature in the document and
        /// returns a new DigitalSignature corresponding to the signature.
        /// </summary>
        /// <param name="identifier">This corresponds to the guid of the signature.</param>
        /// <returns>Returns a DigitalSignature.</returns>
        public DigitalSignature GetSignature(string identifier)
        {
            CheckDisposed();
            if (identifier == null)
            {
                throw new ArgumentNullException("identifier");
            }
            // Make sure we can read this container
            VerifyFormat(false);
            DigitalSignature signature = null;
            if (EnsureSignatures() == true)
            {
                // new Guid throws FormatException for text that is not a Guid. A well-formed Guid
                // with no matching signature gives null from the dictionary lookup.
                signature = (DigitalSignature)_signatureDictionary[new Guid(identifier)];
            }
            if (signature != null)
            {
                if (_returnedSignatures == null)
                {
                    // The value 6 is only the initial capacity.
                    _returnedSignatures = new ArrayList(6);
                }

                // The dictionary's own instance is returned, so repeated calls for one identifier
                // return the same object and record it only once.
                if (!_returnedSignatures.Contains(signature))
                {
                    _returnedSignatures.Add(signature);
                }
            }
            return signature;
        }

        /// <summary>
        /// Removes the signature.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">If the container
        /// is not currently signed.</exception>
        public void RemoveSignature(string identifier)
        {
            CheckDisposed();
            if (_readOnly)
            {
                throw new InvalidOperationException(SR.Get(SRID.CannotRemoveSignatureFromReadOnlyFile));
            }

            if (identifier == null)
            {
                throw new ArgumentNullException("identifier");
            }

            // Make sure we can write to this container
            VerifyFormat(true);

            StorageInfo sigStorageInfo = new StorageInfo(_baseContainer, SigStoragePath);
            if (sigStorageInfo.Exists == true)
            {
                // The identifier is parsed into a Guid, and SignatureName turns that Guid into the
                // matching stream name.
                Guid sigGuidLoc = new Guid(identifier);
                StreamInfo sigStreamInfo = new StreamInfo(sigStorageInfo, SignatureName(ref sigGuidLoc));
                if (sigStreamInfo.Exists == true)
                {
                    // Do this first to prevent circular dependency
                    Invalidate(identifier);
                    sigStreamInfo.Delete();
                }
                else
                {
                    throw new InvalidOperationException(SR.Get(SRID.SignatureNotFound));
                }

                // Now remove the signature information from the refmap and sigmap
                EnsureMapsAvailable();
                // Both maps are rewritten with force true, so the removal reaches storage whether
                // or not the map marked itself as changed.
                _refSignatureMap.Remove(sigGuidLoc);
                _refSignatureMap.Flush(true);

                // SigAssemblyMap drops the entry only if it is the last one and otherwise blanks
                // its Guid, so the indexes that other signatures' references hold into the map
                // stay valid.
                _sigAssemblyMap.Remove(sigGuidLoc);
                _sigAssemblyMap.Flush(true);

                // See if need to remove from in memory collection
                if (_signatureDictionary != null)
                {
                    // The entry is disposed and then removed from the loaded dictionary. An
                    // unloaded dictionary needs no update because it is built from the maps just
                    // rewritten.
                    DigitalSignature digitalSignature = (DigitalSignature)_signatureDictionary[sigGuidLoc];
                    digitalSignature.Dispose();
                    _signatureDictionary.Remove(sigGuidLoc);
                }
            }
            else
            {
                // A container with no Signatures storage has nothing to remove.
                throw new InvalidOperationException(SR.Get(SRID.NoSignaturesInFile));
            }
        }

        /// <summary>
        /// RemoveAllSignatures
        /// </summary>
        public void RemoveAllSignatures()
        {
            CheckDisposed();
            if (_readOnly)
            {
                throw new InvalidOperationException(SR.Get(SRID.CannotRemoveSignatureFromReadOnlyFile));
            }

            // Make sure we can write to this container
            VerifyFormat(true);

            // The whole DigitalSignature storage is deleted, including the maps, the Signatures
            // storage and the version stream under it.
            StorageInfo sigStorageInfo = new StorageInfo(_baseContainer, DigitalSignatureStorageName);
            if (sigStorageInfo.Exists == true)
            {
                // Recursively delete all digital signatures
                sigStorageInfo.Delete(true);
            }
            // The version stream went with the storage, so the next signing creates it again.
            if (_versionStream != null)
            {
                _versionStream.Close();
                _versionStream = null;
            }
            // Disposes and forgets every loaded or handed-out signature and drops the cached
            // collection.
            InvalidateAll();

            // The in-memory maps describe deleted streams, so they are set to null and
            // EnsureMapsAvailable builds fresh ones on next use.
            _sigAssemblyMap = null;
            _refSignatureMap = null;
        }
        #endregion // API

        #region Private Data Members

        /// <summary>
        /// Set once in the constructor from the container's open access.
        /// </summary>
        private bool _readOnly;
        /// <summary>
        /// Null until a version stream is read or first created; while it is null, VerifyFormat
        /// skips its checks.
        /// </summary>
        private FormatVersion _containerFormatVersion;
        /// <summary>
        /// Open from LoadVersion or the first signing until Dispose.
        /// </summary>
        private Stream _versionStream;

        // Container holding all current signing information
        private static readonly string DigitalSignatureStorageName = "\x0006DigitalSignature";
        private static readonly string SigAssemblyMapStreamName = "SigAssemblyMap";
        private static readonly string RefSigMapStreamName = "RefSigMap";
        private static readonly string SigStorageName = "Signatures";
        private static readonly string SigVersionStreamName = "\x0006Version";

        private static readonly string DigitalSignaturePath = DigitalSignatureStorageName;
        /// <summary>
        /// The storage that holds one stream per signature, each named by SignatureName.
        /// </summary>
        private static readonly string SigStoragePath = DigitalSignatureStorageName + "\\" + SigStorageName;
        private static readonly string RefSigMapStreamPath = DigitalSignatureStorageName + "\\" + RefSigMapStreamName;

        private static readonly string SigAssemblyMapStreamPath = DigitalSignatureStorageName + "\\" + SigAssemblyMapStreamName;
        /// <summary>
        /// The version stream sits inside the DigitalSignature storage, so RemoveAllSignatures
        /// deletes it along with everything else.
        /// </summary>
        private static readonly string SigVersionStreamPath = DigitalSignatureStorageName + "\\" + SigVersionStreamName;

        // Container used for the MD 1.0 version of the ICFR signing classes
        private StorageRoot _baseContainer;

        // Sparse mapping of percistent to local versions of the signers
        // Key: Guid used as signing image, which matches the name of the signer
        // Object: The associated signer identity
        private HybridDictionary _signatureDictionary;

        // A mapping from a signature to the Process which generated the signature
        private SigAssemblyMap _sigAssemblyMap;

        // Mapping from Signatures to Subparts
        private ReferenceSignatureMap _refSignatureMap;

        // Container format version
        private static readonly System.IO.CompoundFile.VersionTuple _versionTuple = new VersionTuple(1, 0);
        private static readonly string featureIdentifier = "Microsoft.Metadata.DigitalSignature";

        /// <summary>
        /// Marshal.SizeOf(Guid) is 16, the byte length SigAssemblyMap reads and writes for each
        /// Guid.
        /// </summary>
        internal static readonly int GuidSize = Marshal.SizeOf(typeof(System.Guid));
        /// <summary>
        /// Cached by the Signatures property and dropped by InvalidateAllCollections.
        /// </summary>
        private DigitalSignatureCollection _returnedCollection;

        // All signatures that have returned to the user from the GetSignature call
        // to enable them to be disposed
        private ArrayList _returnedSignatures;
        #endregion
    }
}
