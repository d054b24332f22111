/*
 * A signature processor: signs the bytes of a data stream into a signature stream, verifies them
 * against it, and reads the signer, its certificate and the signing time back from the signature.
 * DigitalSignatureManager loads the one its DigitalSignatureProcessor value names.
 */
namespace System.IO.CompoundFile
{
    using System;
    using System.IO;
    using System.Security.Cryptography.X509Certificates;

    internal interface ISignatureProcessor
    {
        bool Sign(Stream dataStreamToSign, Stream signatureDestinationStream, byte[] signer, string[] manifest, byte[] signatureMetadata);

        bool VerifySignature(Stream dataStreamToVerify, Stream signatureStream);

        DateTime SigningTime(Stream signatureStream);

        byte[] GetSigner(Stream signatureStream);

        X509Certificate2 GetX509Certificate(Stream signatureStream);
    }
}
