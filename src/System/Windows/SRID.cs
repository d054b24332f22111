/*
 * Identifiers of the messages in the ExceptionStringTable resources; SR.Get looks each up by its String.
 */
namespace System.Windows
{
    /// <summary>
    /// A value names one resource key; because the only constructor is private, keys come only from
    /// the static properties below, except default(SRID), whose String is null.
    /// </summary>
    internal struct SRID
    {
        /// <summary>
        /// The key text, set once in the constructor and never changed.
        /// </summary>
        private readonly string _string;

        private SRID(string s)
        {
            _string = s;
        }

        /// <summary>
        /// Gives the key text used for the lookup; two SRID values holding equal strings are equal,
        /// since a struct compares field by field and strings compare by content.
        /// </summary>
        public string String
        {
            get { return _string; }
        }

        /// <summary>
        /// Each property builds a fresh SRID on every read, holding a literal that matches the
        /// property's name; the key comes from the literal, so renaming a property does not change
        /// the key it looks up. The properties follow the ordinal order of their keys, where
        /// upper-case letters sort before lower-case ones, so CFM_ReadOnlyContainer and CFRExpected
        /// come ahead of CacheSizeLEQZero.
        /// </summary>
        public static SRID BlockSizeLEQZero { get { return new SRID("BlockSizeLEQZero"); } }
        public static SRID BlockSizeTooLarge { get { return new SRID("BlockSizeTooLarge"); } }
        public static SRID CFM_ReadOnlyContainer { get { return new SRID("CFM_ReadOnlyContainer"); } }
        public static SRID CFM_TypeTableFormat { get { return new SRID("CFM_TypeTableFormat"); } }
        public static SRID CFRExpected { get { return new SRID("CFRExpected"); } }
        public static SRID CacheSizeLEQZero { get { return new SRID("CacheSizeLEQZero"); } }
        public static SRID CanNotCompareDiffTypes { get { return new SRID("CanNotCompareDiffTypes"); } }
        public static SRID CannotDeserializeCompressedStream { get { return new SRID("CannotDeserializeCompressedStream"); } }
        public static SRID CannotFlushReadOnlyFile { get { return new SRID("CannotFlushReadOnlyFile"); } }
        public static SRID CannotMakeStreamLengthNegative { get { return new SRID("CannotMakeStreamLengthNegative"); } }
        public static SRID CannotRemoveSignatureFromReadOnlyFile { get { return new SRID("CannotRemoveSignatureFromReadOnlyFile"); } }
        public static SRID CannotSignReadOnlyFile { get { return new SRID("CannotSignReadOnlyFile"); } }
        public static SRID CertSelectionDialogMessage { get { return new SRID("CertSelectionDialogMessage"); } }
        public static SRID CertSelectionDialogTitle { get { return new SRID("CertSelectionDialogTitle"); } }
        public static SRID Changeable_AttemptToUseInnerValueWithDifferentUIContext { get { return new SRID("Changeable_AttemptToUseInnerValueWithDifferentUIContext"); } }
        public static SRID Changeable_CantBeUnchangeable { get { return new SRID("Changeable_CantBeUnchangeable"); } }
        public static SRID Changeable_CloneCoreIncorrect { get { return new SRID("Changeable_CloneCoreIncorrect"); } }
        public static SRID Changeable_MustBeChangeable { get { return new SRID("Changeable_MustBeChangeable"); } }
        public static SRID CollectionInvalid { get { return new SRID("CollectionInvalid"); } }
        public static SRID CollectionReadOnly { get { return new SRID("CollectionReadOnly"); } }
        public static SRID ContextAlreadyRegisteredWithADispatcher { get { return new SRID("ContextAlreadyRegisteredWithADispatcher"); } }
        public static SRID ContextDisposed { get { return new SRID("ContextDisposed"); } }
        public static SRID CorruptStream { get { return new SRID("CorruptStream"); } }
        public static SRID DefaultValueMayNotBeUnset { get { return new SRID("DefaultValueMayNotBeUnset"); } }
        public static SRID DefaultValuePropertyTypeMismatch { get { return new SRID("DefaultValuePropertyTypeMismatch"); } }
        public static SRID DigSigCannotGetCertificateFromSignature { get { return new SRID("DigSigCannotGetCertificateFromSignature"); } }
        public static SRID DigSigCannotLocateCertificate { get { return new SRID("DigSigCannotLocateCertificate"); } }
        public static SRID DigSigNoSigningTime { get { return new SRID("DigSigNoSigningTime"); } }
        public static SRID DigitalSignatureHandlerLoadFailure { get { return new SRID("DigitalSignatureHandlerLoadFailure"); } }
        public static SRID DigitalSignatureInformationCorrupt { get { return new SRID("DigitalSignatureInformationCorrupt"); } }
        public static SRID DigitalSignatureObjectExpected { get { return new SRID("DigitalSignatureObjectExpected"); } }
        public static SRID DigitalSignatureStorageCorrupt { get { return new SRID("DigitalSignatureStorageCorrupt"); } }
        public static SRID DuplicateRenditionEntry { get { return new SRID("DuplicateRenditionEntry"); } }
        public static SRID DuplicateSigAssemblyMapEntry { get { return new SRID("DuplicateSigAssemblyMapEntry"); } }
        public static SRID ElementExists { get { return new SRID("ElementExists"); } }
        public static SRID ElementNotFound { get { return new SRID("ElementNotFound"); } }
        public static SRID EmptyMimeType { get { return new SRID("EmptyMimeType"); } }
        public static SRID FeatureIDMismatch { get { return new SRID("FeatureIDMismatch"); } }
        public static SRID FlushNotSupported { get { return new SRID("FlushNotSupported"); } }
        public static SRID General_Expected_Type { get { return new SRID("General_Expected_Type"); } }
        public static SRID ILockBytesStreamMustSeek { get { return new SRID("ILockBytesStreamMustSeek"); } }
        public static SRID IndexEntryProtocol { get { return new SRID("IndexEntryProtocol"); } }
        /// <summary>
        /// IndexLTZero follows IndexEntryProtocol because 'E' sorts before 'L'.
        /// </summary>
        public static SRID IndexLTZero { get { return new SRID("IndexLTZero"); } }
        public static SRID InvalidBlockSize { get { return new SRID("InvalidBlockSize"); } }
        public static SRID InvalidCollection { get { return new SRID("InvalidCollection"); } }
        public static SRID InvalidNestedContainerScheme { get { return new SRID("InvalidNestedContainerScheme"); } }
        public static SRID InvalidPropertyValue { get { return new SRID("InvalidPropertyValue"); } }
        public static SRID InvalidTableType { get { return new SRID("InvalidTableType"); } }
        public static SRID LabelInUse { get { return new SRID("LabelInUse"); } }
        public static SRID LabelUndefined { get { return new SRID("LabelUndefined"); } }
        public static SRID LengthLEQZero { get { return new SRID("LengthLEQZero"); } }
        public static SRID LengthNotSupported { get { return new SRID("LengthNotSupported"); } }
        public static SRID LocalValueEnumerationOutOfBounds { get { return new SRID("LocalValueEnumerationOutOfBounds"); } }
        public static SRID MissingMimeType { get { return new SRID("MissingMimeType"); } }
        public static SRID MissingRenditionID { get { return new SRID("MissingRenditionID"); } }
        public static SRID MissingStartStream { get { return new SRID("MissingStartStream"); } }
        public static SRID NameTableCorruptMem { get { return new SRID("NameTableCorruptMem"); } }
        public static SRID NameTableCorruptStg { get { return new SRID("NameTableCorruptStg"); } }
        public static SRID NameTableVersionMismatchRead { get { return new SRID("NameTableVersionMismatchRead"); } }
        public static SRID NameTableVersionMismatchWrite { get { return new SRID("NameTableVersionMismatchWrite"); } }
        public static SRID NoSignaturesInFile { get { return new SRID("NoSignaturesInFile"); } }
        public static SRID NotReadableByVersion { get { return new SRID("NotReadableByVersion"); } }
        public static SRID NotUpdatableByVersion { get { return new SRID("NotUpdatableByVersion"); } }
        public static SRID NothingToSign { get { return new SRID("NothingToSign"); } }
        public static SRID NullCompoundFileReference { get { return new SRID("NullCompoundFileReference"); } }
        public static SRID NumberListCount { get { return new SRID("NumberListCount"); } }
        public static SRID OffsetNegative { get { return new SRID("OffsetNegative"); } }
        public static SRID OverridingMetadataDoesNotMatchBaseMetadataType { get { return new SRID("OverridingMetadataDoesNotMatchBaseMetadataType"); } }
        public static SRID ParameterMustBeBetween { get { return new SRID("ParameterMustBeBetween"); } }
        public static SRID PositionNotSupported { get { return new SRID("PositionNotSupported"); } }
        public static SRID PropertyAlreadyRegistered { get { return new SRID("PropertyAlreadyRegistered"); } }
        public static SRID PropertyIsReadOnly { get { return new SRID("PropertyIsReadOnly"); } }
        public static SRID PropertyTagEmptyString { get { return new SRID("PropertyTagEmptyString"); } }
        public static SRID QueryFragmentInvalid { get { return new SRID("QueryFragmentInvalid"); } }
        /// <summary>
        /// RMNotAllowedToDecrypt and RMNotAllowedToEncrypt come before RangeGTInt64 because 'M'
        /// sorts before 'a' in ordinal order.
        /// </summary>
        public static SRID RMNotAllowedToDecrypt { get { return new SRID("RMNotAllowedToDecrypt"); } }
        public static SRID RMNotAllowedToEncrypt { get { return new SRID("RMNotAllowedToEncrypt"); } }
        public static SRID RangeGTInt64 { get { return new SRID("RangeGTInt64"); } }
        public static SRID ReadBufferTooSmall { get { return new SRID("ReadBufferTooSmall"); } }
        public static SRID ReadCountNegative { get { return new SRID("ReadCountNegative"); } }
        public static SRID ReadNotSupported { get { return new SRID("ReadNotSupported"); } }
        public static SRID ReadOnlyCollection { get { return new SRID("ReadOnlyCollection"); } }
        public static SRID ReferenceSignatureMapCorrupt { get { return new SRID("ReferenceSignatureMapCorrupt"); } }
        public static SRID RemoveRenditionDeleteStreamsNYI { get { return new SRID("RemoveRenditionDeleteStreamsNYI"); } }
        public static SRID RenditionIDAndMimeTypeRequired { get { return new SRID("RenditionIDAndMimeTypeRequired"); } }
        public static SRID RenditionInfoCollectionInvalid { get { return new SRID("RenditionInfoCollectionInvalid"); } }
        public static SRID RenditionListActionsNYI { get { return new SRID("RenditionListActionsNYI"); } }
        public static SRID SeekBeyond { get { return new SRID("SeekBeyond"); } }
        public static SRID SeekNegative { get { return new SRID("SeekNegative"); } }
        public static SRID SeekNotSupported { get { return new SRID("SeekNotSupported"); } }
        public static SRID SeekOriginInvalid { get { return new SRID("SeekOriginInvalid"); } }
        public static SRID SetLengthNotSupported { get { return new SRID("SetLengthNotSupported"); } }
        public static SRID SignatureAssemblyMapCorrupt { get { return new SRID("SignatureAssemblyMapCorrupt"); } }
        public static SRID SignatureNotFound { get { return new SRID("SignatureNotFound"); } }
        public static SRID SourcePathAttributeRequired { get { return new SRID("SourcePathAttributeRequired"); } }
        public static SRID StartStreamAlreadySpecified { get { return new SRID("StartStreamAlreadySpecified"); } }
        public static SRID StorageNotEmpty { get { return new SRID("StorageNotEmpty"); } }
        public static SRID StreamInfoExpected { get { return new SRID("StreamInfoExpected"); } }
        public static SRID StreamPositionNegative { get { return new SRID("StreamPositionNegative"); } }
        public static SRID SubStreamMustSeek { get { return new SRID("SubStreamMustSeek"); } }
        public static SRID TableSizeNegative { get { return new SRID("TableSizeNegative"); } }
        public static SRID ThreadWithoutContext { get { return new SRID("ThreadWithoutContext"); } }
        public static SRID TooManyCompressedBlocks { get { return new SRID("TooManyCompressedBlocks"); } }
        public static SRID TransformNotReady { get { return new SRID("TransformNotReady"); } }
        public static SRID TransformParametersFixed { get { return new SRID("TransformParametersFixed"); } }
        public static SRID TypeMetadataAlreadyInUse { get { return new SRID("TypeMetadataAlreadyInUse"); } }
        public static SRID TypeMetadataAlreadyRegistered { get { return new SRID("TypeMetadataAlreadyRegistered"); } }
        public static SRID TypeMetadataCannotChangeAfterUse { get { return new SRID("TypeMetadataCannotChangeAfterUse"); } }
        public static SRID TypeMustBeDependencyObjectDerived { get { return new SRID("TypeMustBeDependencyObjectDerived"); } }
        /// <summary>
        /// The UIContext keys come ahead of the Unknown keys because 'I' sorts before 'n'.
        /// </summary>
        public static SRID UIContextAccessDenied { get { return new SRID("UIContextAccessDenied"); } }
        public static SRID UIContextObjectAlreadyAssociatedWithAContext { get { return new SRID("UIContextObjectAlreadyAssociatedWithAContext"); } }
        public static SRID UIContextObjectRejectedContextChange { get { return new SRID("UIContextObjectRejectedContextChange"); } }
        public static SRID UIContextObjectWithUnsetContext { get { return new SRID("UIContextObjectWithUnsetContext"); } }
        public static SRID UnknownRenditionListFormat { get { return new SRID("UnknownRenditionListFormat"); } }
        public static SRID UnknownSignatureHandlerType { get { return new SRID("UnknownSignatureHandlerType"); } }
        public static SRID UnknownStartStreamFormat { get { return new SRID("UnknownStartStreamFormat"); } }
        public static SRID UnknownSubComponentRangeType { get { return new SRID("UnknownSubComponentRangeType"); } }
        public static SRID UnknownTransform { get { return new SRID("UnknownTransform"); } }
        /// <summary>
        /// UriShouldBeAbsolute follows the Unknown keys because 'n' sorts before 'r'.
        /// </summary>
        public static SRID UriShouldBeAbsolute { get { return new SRID("UriShouldBeAbsolute"); } }
        public static SRID VersionNumberComponentNegative { get { return new SRID("VersionNumberComponentNegative"); } }
        public static SRID WriteBufferTooSmall { get { return new SRID("WriteBufferTooSmall"); } }
        public static SRID WriteCountNegative { get { return new SRID("WriteCountNegative"); } }
        public static SRID WriteNotSupported { get { return new SRID("WriteNotSupported"); } }
        public static SRID WriteOnlyFile { get { return new SRID("WriteOnlyFile"); } }
        /// <summary>
        /// The ZLib keys come before the ZeroLength keys because 'L' sorts before 'e'.
        /// </summary>
        public static SRID ZLibCompressionError { get { return new SRID("ZLibCompressionError"); } }
        public static SRID ZLibDecompressionError { get { return new SRID("ZLibDecompressionError"); } }
        public static SRID ZeroLengthMimeType { get { return new SRID("ZeroLengthMimeType"); } }
        public static SRID ZeroLengthRenditionID { get { return new SRID("ZeroLengthRenditionID"); } }
    }
}
