/*
 * Checks that an XML string carries one XML-DSig signature which verifies against one of six
 * public RSA keys from UpdateManagerConstants and which covers the document root.
 * VerifyXMLSignature loads the text into an XmlDocument, finds the Signature elements and tries
 * each key with SignedXml.CheckSignature. ReferencesDocumentRoot then requires a signed reference
 * pointing at the root element. A missing signature throws an ErrorException; when several are
 * found this is only logged and none is loaded into SignedXml.
 */
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using Torlalor.UpdateManager.Errors;
using Torlalor.UpdateManager.Localization;
using Torlalor.UpdateManager.Utilities;
using System;

namespace Torlalor.UpdateManager.UpdateModel.Xml
{
    internal static class XmlSignatureValidator
    {
        /// <summary>
        /// This method checks to see if the xml sinature is valid and valid for the
        /// root node that has the define attribute set.
        /// </summary>
        public static bool VerifyXMLSignature(string xmlFileContents, string productName)
        {
            bool result = false;

            /* check the incomming xml file contents */
            if (xmlFileContents == null)
            {
                throw new ArgumentNullException("xmlFileContents");
            }

            using (var stringReader = new StringReader(xmlFileContents))
            {
                //setup the document for checking
                XmlDocument document = new XmlDocument();
                // No resolver, so DTDs or external entities named in the text are not fetched.
                document.XmlResolver = null;
                // Whitespace is part of the signed content; dropping it would change the
                // canonicalized bytes and make a valid signature fail.
                document.PreserveWhitespace = true;
                document.Load(stringReader);
                SignedXml signedXml = new SignedXml(document);

                //attempt to setup the signed xml by loading up the signature node
                XmlNodeList nodeList = document.GetElementsByTagName("Signature");
                // GetElementsByTagName finds Signature elements at any depth, not only directly
                // under the root.
                if (nodeList.Count > 0)
                {
                    if (nodeList.Count < 2)
                    {
                        //There may/will be a newer signature for updated definitions
                        signedXml.LoadXml((XmlElement)nodeList[0]);
                    }
                    else
                    {
                        Logger.DefaultInstance.TryLog(null,LogMessages.GetLogMessage("Multiple Sigantures found..."));
                    }
                }
                else
                {
                    Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("No Signature found..."));
                    // A null product name or one contained in the update manager's own name gives
                    // the definitions-file error; any other product gets a separate error that
                    // carries its name in Data.
                    if (productName == null || Strings.UpdateManagerName.Contains(productName))
                    {
                        throw new ErrorException(ModelErrors.DefinitionXmlSignatureNotFound);
                    }
                    ErrorException error = new ErrorException(ModelErrors.XmlSignatureNotFound);
                    error.Data[UpdateManagerConstants.ProductNameKey] = productName;
                    throw error;
                }

                RSACryptoServiceProvider rsakey1 = new RSACryptoServiceProvider(); 
                RSACryptoServiceProvider rsakey2 = new RSACryptoServiceProvider();
                RSACryptoServiceProvider rsakey3 = new RSACryptoServiceProvider();
                RSACryptoServiceProvider rsakey4 = new RSACryptoServiceProvider();
                RSACryptoServiceProvider rsakey5 = new RSACryptoServiceProvider();
                RSACryptoServiceProvider newrsakey1 = new RSACryptoServiceProvider();
                // Any one key is enough, and || short-circuits, so later keys are only tried when
                // earlier ones fail.
                rsakey1.FromXmlString(UpdateManagerConstants.PublicKeyXml);
                rsakey2.FromXmlString(UpdateManagerConstants.PublicKeyXml2013);
                rsakey3.FromXmlString(UpdateManagerConstants.PublicKeyXml2014);
                rsakey4.FromXmlString(UpdateManagerConstants.PublicKeyXml2015);
                rsakey5.FromXmlString(UpdateManagerConstants.PublicKeyXml2016);
                newrsakey1.FromXmlString(UpdateManagerConstants.PublicKeyXml2018);
                result = (signedXml.CheckSignature(rsakey1) || (signedXml.CheckSignature(rsakey2)) || (signedXml.CheckSignature(rsakey3)) ||
                    (signedXml.CheckSignature(rsakey4)) || (signedXml.CheckSignature(rsakey5)) || (signedXml.CheckSignature(newrsakey1)));
                // CheckSignature alone only proves the referenced content is signed. Requiring a
                // reference to the root means the signature covers the whole document, not just an
                // element inside it.
                result = result && ReferencesDocumentRoot(signedXml, document);

                stringReader.Close();
            }

            return result;
        }

        /// <summary>
        /// A reference URI of "" stands for the whole document. "#id" counts only when GetIdElement
        /// resolves that id to the document element itself; a null URI or a bare "#" never matches.
        /// </summary>
        private static bool ReferencesDocumentRoot(SignedXml signedXml, XmlDocument document)
        {
            foreach (Reference reference in signedXml.SignedInfo.References)
            {
                string uri = reference.Uri;
                if (uri != null && uri.Length == 0)
                {
                    return true;
                }
                if (uri != null && uri.Length > 1 && uri[0] == '#' &&
                    signedXml.GetIdElement(document, uri.Substring(1)) == document.DocumentElement)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
