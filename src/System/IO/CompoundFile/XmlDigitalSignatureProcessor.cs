using System.Xml;
using System.Text;
using System.Collections;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Globalization;
using System.Windows;
using System.Runtime.Serialization;

using System.IO;

namespace System.IO.CompoundFile
{
    /// <summary>
    /// Implements digital signature processing using XmlDSig.
    /// </summary>
    public class XmlDigitalSignatureProcessor : ISignatureProcessor
    {
        //----------------------------------------------------
		//
		//  Constructors
		//
		//-----------------------------------------------------

        #region Constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public XmlDigitalSignatureProcessor()
        {
        }

        #endregion Constructors

        //-----------------------------------------------------
        //
        //  Public Methods
        //
        //-----------------------------------------------------
        #region Public Methods

        /// <summary>
        /// Sign the given data stream.
        /// </summary>
        /// <param name="dataStreamToSign">Data to be signed</param>
        /// <param name="signatureDestinationStream">Stream to write signature into - can support overwriting existing signatures</param>
        /// <param name="signer">Certificate of the signing entity.</param>
        /// <param name="manifest">manifest stream streamPaths</param>
        /// <param name="signatureMetadata">reserved for future use</param>
        /// <returns>true if successfull, false if signature failed. must throw exception for failures</returns>
        public bool Sign(
            Stream dataStreamToSign,
            Stream signatureDestinationStream,
            byte[] signer, // signer certificate cert
            [System.Runtime.InteropServices.In] string[] manifest,  // digest list to sign
            byte[] signatureMetadata // XML extension Element
            )
        {
            if (dataStreamToSign == null)
            {
                throw new ArgumentNullException("dataStreamToSign");
            }

            if (signatureDestinationStream == null)
            {
                throw new ArgumentNullException("signatureDestinationStream");
            }

            if (signer == null)
            {
                throw new ArgumentNullException("signer");
            }

            AsymmetricAlgorithm signingKey;

            X509Certificate2 cert = GetCertificate(signer, out signingKey);

            if (cert == null)
            {
                return false;
            }

            // Create a SignedXml object using the selected certificate.
            SignedXml signedXml = new SignedXml();

            // Assign the private key of the selected certificate to the SignedXml object for signing.
            signedXml.SigningKey = signingKey;

            KeyInfo keyInfo;
            KeyInfoName keyInfoName;
            KeyInfoX509Data keyInfoX509Data;

            if (cert != null)
            {
                // Add <KeyInfoName>
                keyInfo = new KeyInfo();
                keyInfoName = new KeyInfoName();
                keyInfoName.Value = cert.GetName();
                keyInfo.AddClause(keyInfoName);

                // Add key value
                if (signingKey is RSA)
                {
                    // F-XMLDSig rule. 
                    // we don't have to check for key encoding failures here, because we don't generate a key. We
                    // use either an existing key or a default key, and note we're constructing a clause using 
                    // the certificate's key.
                    keyInfo.AddClause(new RSAKeyValue(signingKey as RSA));
                }
                else if (signingKey is DSA)
                {
                    keyInfo.AddClause(new DSAKeyValue(signingKey as DSA));
                }

                // Add <KeyInfoX509Data>
                keyInfoX509Data = new KeyInfoX509Data(cert);
                // F-XMLDSig rule.
                // we don't have to check for key encoding failures here, because there's no explicit key.
                keyInfo.AddClause(keyInfoX509Data);

                // Add in the key data (certificate etc.
                signedXml.KeyInfo = keyInfo;
            }

            // sign the "signing time" as an additional element
            signedXml.AddObject(AssembleSigningTime());

            // Create a new Reference object for signature properties
            Reference signaturePropertiesRef = new Reference(LocalSignaturePropertiesURI);
            signaturePropertiesRef.Type = SignaturePropertiesType;

            // Create a new Reference object for the stream being signed.
            Reference signedStreamRef = new Reference(dataStreamToSign);

            // stream URI "" reference for stream
            signedStreamRef.Uri = SignatureStreamURI;

            // Add the reference to the SignedXml object.
            signedXml.AddReference(signaturePropertiesRef);
            signedXml.AddReference(signedStreamRef);

            // Compute the signature.
            signedXml.ComputeSignature();

            // All done. Get the XML and stick it in the stream.
            XmlElement signature = signedXml.GetXml();

            // w/Encoding and return output
            XmlTextWriter xmlw = new XmlTextWriter(signatureDestinationStream, System.Text.Encoding.UTF8);
            // header first
            xmlw.WriteStartDocument(true);

            // signature element
            signature.WriteTo(xmlw);

            // close off the whole stream
            xmlw.WriteEndDocument();

            xmlw.Flush();
            xmlw.Close();

            xmlw = null;
            signedXml = null;

            return true;
        }

        /// <summary>
        /// Verify signature against the original data
        /// </summary>
        /// <param name="dataStreamToVerify">stream to attempt to verify</param>
        /// <param name="signatureStream">stream containing the XmlDigitalSignatureProcessor signature</param>
        /// <returns></returns>
        public bool VerifySignature(
            Stream dataStreamToVerify,
            Stream signatureStream
            // parameter to sign may not be used, when pkcs#7 only contains signing cert etc. 
            )
        {
            if (dataStreamToVerify == null)
            {
                throw new ArgumentNullException("dataStreamToVerify");
            }

            if (signatureStream == null)
            {
                throw new ArgumentNullException("signatureStream");
            }    

            // Create a new SignedXml object and pass it
            // the XML document class.
            SignedXml signedXml = new SignedXml();

            XmlDocument settingsXmlDoc = new XmlDocument();
            settingsXmlDoc.PreserveWhitespace = true; // xml must be exactly as signed

            XmlTextReader sr = new XmlTextReader(signatureStream);
            sr.XmlResolver = null;

            settingsXmlDoc.Load(sr);

            XmlNodeList signatureNodes = settingsXmlDoc.GetElementsByTagName("Signature");

            // the whole point is to allow serialization of the signature without persisting stream object 
            // data stream get signed in this fashion. so first walk through the signature to get the reference
            // nodes that are signed and see if any of the references provide the stream into the signature
            XmlNodeList referenceNodes = settingsXmlDoc.GetElementsByTagName("Reference");
            IEnumerator enumerator = referenceNodes.GetEnumerator();

            XmlElement dataStreamReferenceElement = null;

            while (enumerator.MoveNext())
            {
                XmlNode current = (XmlNode)enumerator.Current;

                XmlAttributeCollection attributes = current.Attributes;
                if (attributes["URI"].Value == SignatureStreamURI)
                {
                    dataStreamReferenceElement = (XmlElement)current.CloneNode(true);

                    // after getting a copy of the node we must remove it from the 
                    // xml, since the digest/signature validation would break if we don't.
                    current.ParentNode.RemoveChild(current);
                    break;
                }
            }

            // load the signature(minus the stream reference) into the verifying xmlens
            signedXml.LoadXml((XmlElement)signatureNodes[0]);

            // create a new reference for the data we just removed from the signature
            Reference signatureStreamReference = new Reference(dataStreamToVerify);
            // this loads the original reference we saved from the signature
            signatureStreamReference.LoadXml(dataStreamReferenceElement); 

            // tell the container line how it is supposed to find the data
            signatureStreamReference.Uri = SignatureStreamURI;

            signedXml.AddReference(signatureStreamReference);

            return signedXml.CheckSignature();
        }

        /// <summary>
        /// Return the time of signing
        /// </summary>
        /// <param name="signatureStream">signature to parse</param>
        /// <returns>time in UTC</returns>
        public DateTime SigningTime(
            Stream signatureStream
            )
        {
            if (signatureStream == null)
            {
                throw new ArgumentNullException("signatureStream");
            }

            DateTime time;

            XmlDocument settingsXmlDoc = new XmlDocument();
            settingsXmlDoc.PreserveWhitespace = true; // xml must be exactly as signed

            XmlTextReader sr = new XmlTextReader(signatureStream);
            sr.XmlResolver = null;

            settingsXmlDoc.Load(sr);

            XmlNodeList nodes = settingsXmlDoc.GetElementsByTagName(SigningTimeName);

            // its Optional, but we require it explicitly to allow for a signature with
            // no time component each would have its own requirements - most would just fail due to
            // failure to properly timestamp it
            if (nodes.Count == 0)
            {
                throw new CryptographicException(SR.Get(SRID.DigSigNoSigningTime));
            }

            string timeStr = nodes[0].InnerText;

            time = ISO8601ToDateTime(timeStr);
            
            return time;
        }

        /// <summary>
        /// Get signer associated with the signature
        /// </summary>
        /// <param name="signatureStream"></param>
        /// <returns>blob containing certificate</returns>
        public byte[] GetSigner(
            Stream signatureStream
            )
        {
            if (signatureStream == null)
            {
                throw new ArgumentNullException("signatureStream");
            }


            X509Certificate cert = GetX509Certificate(signatureStream);

            // no cert available?
            if (cert == null)
            {
                throw new SerializationException(SR.Get(SRID.DigSigCannotGetCertificateFromSignature));
            }

            return cert.GetRawCertData();
        }

        /// <summary>
        /// Gets the certificate that signed. 
        /// </summary>
        /// <param name="signatureStream"></param>
        /// <returns></returns>
        public X509Certificate2 GetX509Certificate(
            Stream signatureStream
            )
        {
            if (signatureStream == null)
            {
                throw new ArgumentNullException("signatureStream");
            }

            XmlDocument settingsDoc = new XmlDocument();
            settingsDoc.PreserveWhitespace = true; // xml doesnt sound like something where whitespace matters?

            XmlTextReader sr = new XmlTextReader(signatureStream);
            sr.XmlResolver = null;

            settingsDoc.Load(sr);

            X509Certificate2 cert = null;

            // Find key info node
            XmlNodeList nodeList = settingsDoc.GetElementsByTagName("KeyInfo");
            if (nodeList.Count > 0)
            {
                KeyInfo keyInfo = new KeyInfo();
                keyInfo.LoadXml((XmlElement)nodeList[0]);

                KeyInfoX509Data keyInfoX509Data = new KeyInfoX509Data();

                IEnumerator keyInfoEnum = keyInfo.GetEnumerator(typeof(KeyInfoX509Data));

                while (keyInfoEnum.MoveNext())
                {
                    keyInfoX509Data = (KeyInfoX509Data)keyInfoEnum.Current;
                    ArrayList x509Collection = keyInfoX509Data.Certificates;

                    foreach (X509Certificate2 x509 in x509Collection)
                    {
                        cert = x509;
                        break;
                    }

                    if (cert != null)
                    {
                        break;
                    }
                }
            }

            return cert;
        }


        #endregion Public Methods

        //-----------------------------------------------------
        //
        //  Private Methods
        //
        //-----------------------------------------------------
        #region Private Methods

        /// <summary>
        /// Convert a DateTime to the format used for signatures
        /// </summary>
        /// <param name="dt">DateTime</param>
        /// <returns></returns>
        private static string DateTimeToISO8601(DateTime dt)
        {
            return dt.ToString(DateTimePattern, System.Globalization.DateTimeFormatInfo.InvariantInfo);
        }

        /// <summary>
        /// Convert a string in the format used for signatures to a DateTime
        /// </summary>
        /// <param name="s">string representation of time, in ISO 8601 format</param>
        /// <returns>DateTime</returns>
        private static DateTime ISO8601ToDateTime(string s)
        {
            DateTimeFormatInfo dateTimeFormatInfoToParseIn = new DateTimeFormatInfo();
            dateTimeFormatInfoToParseIn.FullDateTimePattern = DateTimePattern;

            return DateTime.ParseExact(s, "F", dateTimeFormatInfoToParseIn, DateTimeStyles.AdjustToUniversal);
        }

        /// <summary>
        /// Assemble a dataobject for "signing time" element.
        /// </summary>
        /// <returns>Data obj.</returns>
        private static DataObject AssembleSigningTime()
        {
            // Build Tree:
            // <SignatureProperties>
            //    <SignatureProperty>
            //        <SigningTime>DateTime</SigningTime>
            //    </SignatureProperty>
            // </SignatureProperties>

            // Create document
            XmlDocument xmlDocTemp = new XmlDocument();

            // Create root
            XmlNode xmlSignaturePropertiesNode = xmlDocTemp.CreateNode(XmlNodeType.Element, SignaturePropertiesName, SignatureUri);

            // insert root
            xmlDocTemp.AppendChild(xmlSignaturePropertiesNode);

            // Create another node
            XmlNode xmlSignaturePropertyNode = xmlDocTemp.CreateNode(XmlNodeType.Element, SignaturePropertyName, String.Empty);

            // Add it as a child
            xmlSignaturePropertiesNode.AppendChild(xmlSignaturePropertyNode);

            // Get current time.
            DateTime signingTime = DateTime.UtcNow;

            // Create another node.
            XmlNode xmlTemp = xmlDocTemp.CreateNode(XmlNodeType.Element, SigningTimeName, MSDigSigNameSpace);

            // Add the signing time value.
            xmlTemp.InnerText = DateTimeToISO8601(signingTime);

            // Add the child.
            xmlSignaturePropertyNode.AppendChild(xmlTemp);

            // Finally, Create the data object and add it to the signed document.
            DataObject data = new DataObject();

            data.Data = xmlDocTemp.ChildNodes;
            data.Id = SignaturePropertiesID;

            return data;
        }

        /// <summary>
        /// Obtains an asymmetric algorithm used to create a digital signature
        /// </summary>
        /// <param name="signer">signer id defined as rawcertdata</param>
        /// <param name="csp">asymmetric algorithm used to create the signature</param>
        /// <returns></returns>
        internal static X509Certificate2 GetCertificate(
            byte[] signer,
            out AsymmetricAlgorithm csp
            )
        {      
            X509Certificate2 cert =  null;

            // create / open the "Personal" certificate store as read-only
            X509Store userStore = new X509Store("My", StoreLocation.CurrentUser);

            // open as read only, existing store only
            userStore.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);

            // set of certificates selected by policy
            X509Certificate2Collection allPolicyAllowedCerts = userStore.Certificates;

            if (signer != null)
            {
                // given a confiment policy will have to find and match the incoming cert to one
                // we know how to build a private key for?  fingerprint is unique enough?
                cert = new X509Certificate2(signer);

                allPolicyAllowedCerts = allPolicyAllowedCerts.Find(X509FindType.FindByThumbprint, cert.Thumbprint, true);

                if (allPolicyAllowedCerts.Count > 0)
                {
                    cert = allPolicyAllowedCerts[0];
                }
                else
                {
                    throw new CryptographicException(SR.Get(SRID.DigSigCannotLocateCertificate));
                }
            }

            // only works for RSA and DSA provider so far.
            csp = cert.PrivateKey;

            return cert;
        }

        #endregion Private Methods

        //--------------------------------------------------------------------
        //
        //  Private Fields
        //
        //--------------------------------------------------------------------
        #region Private Fields

        // xml dsig
        private static readonly string MSDigSigNameSpace = "http://schemas.microsoft.com/2003/XmlDigSig";

        // Miscelaneous declarations
        private static readonly string SignaturePropertiesName = "SignatureProperties";
        private static readonly string SignaturePropertiesID = "signatureProperties";
        private static readonly string SignaturePropertyName = "SignatureProperty";
        private static readonly string LocalSignaturePropertiesURI = "#signatureProperties";
        private static readonly string SigningTimeName = "SigningTime";

        // Signature type, used to sign signature properties.
        private static readonly string SignaturePropertiesType = "http://www.w3.org/2000/09/xmldsig#SignatureProperties";

        // stream URI
        // this must be "", we have no other reference points for the stream data
        // without URI=""  verification succeeds, but the data stream doesn't get validated -BIG MISTAKE!!
        private static readonly string SignatureStreamURI = "";

        // careful - 7 decimals are not accepted everywhere, so we use millisecond
        // precision with a time zone offset
        private static readonly string DateTimePattern = "yyyy-MM-ddTHH:mm:ss.fffzzz";

        private const string SignatureUri = "http://www.w3.org/2000/09/xmldsig#";
        #endregion Private Fields
    }
}
