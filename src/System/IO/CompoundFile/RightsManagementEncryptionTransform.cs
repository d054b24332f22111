/*
 * Supplies rights-management encryption for compound file streams as an IDataTransform. The caller
 * first adds committed grants, which creates the crypto provider, and may set
 * CacheUnencryptedData, a use license and a licensed identity. GetTransformedStream then requires
 * the provider to be ready, fixes the settings, and publishes the grant list plus any license or
 * identity into the shared transform context under fixed key names. It then wraps the encoded
 * stream in a RightsManagementEncryptedStream. After the first call, AddCommittedGrant and the
 * CacheUnencryptedData setter throw. The environment's instance data is exposed as LicenseStorage.
 */
namespace System.IO.CompoundFile
{
    #region Using directives
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Security.SecurePlatform;
    using System.Security.RightsManagement;
    using System.IO;
    using System.Windows;
    using MS.Internal.CompoundFile;
    using System.Security;
    #endregion Using directives
    
    /// <summary>
    /// This class implements a rights management encryption transform for compound file streams.
    /// </summary>
    public class RightsManagementEncryptionTransform : IDataTransform
    {
        #region IDataTransform Members

        /// <summary>
        /// A RightsManagementTransform is ready when the necessary crypto services have been initialized.
        /// </summary>
        /// <returns>If the RMS transform is prepared to rights management encrypt and/or decrypt data it returns true; otherwise, false.</returns>
        public bool IsReady
        {
            get
            {
                // Stays false until AddCommittedGrant has created the provider, and after that
                // depends on whether the provider can encrypt or decrypt. GetTransformedStream
                // refuses to run while this is false.
                return _cryptoProvider != null && (_cryptoProvider.IsReadyToEncrypt || _cryptoProvider.IsReadyToDecrypt);
            }
        }

        /// <summary>
        /// Returns true once a transformed stream has been requested from this transform.
        /// </summary>
        public bool FixedSettings
        {
            get
            {
                // Becomes true on the first GetTransformedStream call and is never reset, so the
                // lock lasts for the lifetime of this object.
                return _fixedSettings;
            }
        }

        /// <summary>
        /// This transform's identifier is a predefined transform name.
        /// </summary>
        /// <returns>Returns TransformIdentifierTypes.PredefinedTransformName</returns>
        public TransformIdentifierTypes TransformIdentifierType
        {
            get 
            {
                return TransformIdentifierTypes.PredefinedTransformName;
            }
        }

        object IDataTransform.TransformIdentifier
        {
            get
            {
                // The interface member returns the same static identifier that every instance
                // shares.
                return TransformIdentifier;
            }
        }

        /// <summary>
        /// This is the predefined identifier of this IDataTransform.
        /// </summary>
        public static object TransformIdentifier
        {
            get
            {
                return DataSpaceManager.RightsManagementEncryptionTransformIdentifier;
            }
        }

        /// <summary>
        /// This name is the key for the TransformContext dictionary item that holds the committed grant list
        /// of the crypto provider.
        /// </summary>
        public static string CommittedGrantListDictionaryName
        {
            get
            {
                return _committedGrantListDictionaryName;
            }
        }

        /// <summary>
        /// This name is the key for the TransformContext dictionary item that holds the Use License
        /// that should be used when decrypting or encrypting.
        /// </summary>
        public static string UseLicenseDictionaryName
        {
            get
            {
                return _useLicenseDictionaryName;
            }
        }

        /// <summary>
        /// This name is the key for the TransformContext dictionary item that holds the SecurityIdentity that
        /// specifies the user identity to use when decrypting.
        /// </summary>
        public static string LicensedSecurityIdentityDictionaryName
        {
            get
            {
                return _licensedSecurityIdentityDictionaryName;
            }
        }

        /// <summary>
        /// This function returns a stream which applies the encryption transform to the passed in stream.
        /// </summary>
        /// <param name="encodedDataStream">A stream of encoded bytes. The stream must be readable</param>
        /// <param name="transformContext">Global context data set by unencrypted metadata in the CFD container.</param>
        /// <returns>A stream of unencoded bytes that is rights management encrypted and/or decrypted.</returns>
        public Stream GetTransformedStream(Stream encodedDataStream, IDictionary transformContext)
        {
            if (!this.IsReady)
            {
                throw new InvalidOperationException(SR.Get(SRID.TransformNotReady));
            }

            // Set before the context is touched, so the settings stay fixed even if one of the Add
            // calls below throws. IDictionary.Add throws when a key is already present, so a
            // context that already holds these keys, such as one passed to an earlier call, makes
            // this method throw.
            _fixedSettings = true;

            // Let others know that a DRM encryption transform is in use.
            transformContext.Add(CommittedGrantListDictionaryName, _cryptoProvider.CommittedGrantList);

            // If UseLicense is set then add it to the context.
            if(UseLicense != null)
                transformContext.Add(UseLicenseDictionaryName,UseLicense);

            // If LicensedSecurityIdentity is set then add it to the context.
            if (LicensedSecurityIdentity != null)
                transformContext.Add(LicensedSecurityIdentityDictionaryName, LicensedSecurityIdentity);

            // The returned stream uses this transform's provider and the cache flag's value at
            // this moment. Because the flag's setter is locked from here on, that value cannot
            // change afterwards.
            Stream stream = new RightsManagementEncryptedStream(encodedDataStream, _cryptoProvider, _cacheUnencryptedData);

            return stream;
        }

        #endregion IDataTransform Members

        /// <summary>
        /// Creates the transform for the given transform environment.
        /// </summary>
        /// <param name="transformEnvironment"></param>
        public RightsManagementEncryptionTransform(TransformEnvironment transformEnvironment)
        {
            this.transformEnvironment = transformEnvironment;
            // The instance data is built from the environment's primary instance data and its
            // instance-data storage, and it backs LicenseStorage.
            _instanceData = new RightsManagementEncryptionTransformInstanceData(transformEnvironment.GetPrimaryInstanceData(), transformEnvironment.GetInstanceDataStorage());
        }

        /// <summary>
        /// If true the transform will cache the unencrypted bytes from the last block encrypted or decrypted.
        /// This property cannot be changed if FixedSettings is true and setting it will result an InvalidOperationException
        /// begin thrown is FixedSettings is true.
        /// </summary>
        /// <value>true is the transform should cache data on all encryption and decryption operations. false otherwise.</value>
        public bool CacheUnencryptedData
        {
            get
            {
                return _cacheUnencryptedData;
            }

            set
            {
                // Locked once FixedSettings is true, because streams already handed out were given
                // the value current at the time they were created.
                if (this.FixedSettings)
                {
                    throw new InvalidOperationException(SR.Get(SRID.TransformParametersFixed));
                }
                _cacheUnencryptedData = value;
            }
        }

        /// <summary>
        /// The license storage backed by the instance data of this transform.
        /// </summary>
        /// <value>An implementation of the ILicenseStorage interface that should be used for grabbing additional licenses when encrypting or decrypting.</value>
        public ILicenseStorage LicenseStorage
        {
            get
            {
                // Returns the instance data object itself, so license storage reads and writes go
                // to this transform's instance data.
                return _instanceData;
            }
        }

        /// <summary>
        /// The UseLicense is just that.  The license that can be used when encrypting and decrypting.
        /// </summary>
        public UseLicense UseLicense
        {
            get
            {
                return _useLicense;
            }
            set
            {
                // Not locked by FixedSettings. A new value reaches a transform context only on a
                // later GetTransformedStream call.
                _useLicense = value;
            }
        }

        /// <summary>
        /// The LicensedSecurityIdentity is the SecurityIdentity that is used to grant right to use the contents when decrypting or encrypting.
        /// </summary>
        public SecurityIdentity LicensedSecurityIdentity
        {
            get
            {
                return _licensedSecurityIdentity;
            }
            set
            {
                // Not locked either. Like UseLicense, it is copied into the context only when
                // GetTransformedStream runs.
                _licensedSecurityIdentity = value;
            }
        }

        /// <summary>
        /// A CommittedGrant can be added until a transformed stream has been requested.
        /// After that point the settings are fixed and AddCommittedGrant throws an InvalidOperationException.
        /// </summary>
        public void AddCommittedGrant(CommittedGrant committedGrant)
        {
            // Checked before the null test, so once settings are fixed even a null argument
            // reports InvalidOperationException.
            if (this.FixedSettings)
            {
                throw new InvalidOperationException(SR.Get(SRID.TransformParametersFixed));
            }
            if (committedGrant == null)
            {
                throw new ArgumentNullException("committedGrant");
            }
            // Create a RightsManagementCryptoProvider to do our encryption
            if (_cryptoProvider == null)
            {
                // The provider is created on the first grant, which is what allows IsReady to
                // return true.
                _cryptoProvider = new RightsManagementCryptoProvider();
            }

            _cryptoProvider.AddCommittedGrant(committedGrant);
        }

        #region Fields - Private
        private TransformEnvironment transformEnvironment;
        private RightsManagementEncryptionTransformInstanceData _instanceData;
        private RightsManagementCryptoProvider _cryptoProvider;
        private bool _cacheUnencryptedData;
        private bool _fixedSettings = false;
        private UseLicense _useLicense = null;
        private SecurityIdentity _licensedSecurityIdentity = null;

        #region Private Static Fields - Module Scope
        /// <summary>
        /// Fixed key names under which GetTransformedStream stores values in the transform context;
        /// readers of the context reach them through the public static properties.
        /// </summary>
        static readonly private string _committedGrantListDictionaryName = "System.IO.CompoundFile.RightsManagementEncryptionTransform.CommittedGrantList";
        static readonly private string _useLicenseDictionaryName = "System.IO.CompoundFile.RightsManagementEncryptionTransform.UseLicense";
        static readonly private string _licensedSecurityIdentityDictionaryName = "System.IO.CompoundFile.RightsManagementEncryptionTransform.LicensedSecurityIdentity";
        #endregion Private Static Fields - Module Scope
        #endregion Fields - Private
    }
}
