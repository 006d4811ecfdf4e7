/*
 * Uses XML Encryption: each call makes a fresh AES session key that encrypts the element, and the
 * session key is wrapped with the named RSA key using OAEP. The key name goes into KeyInfo, so
 * DecryptXML can map that name to the RSA key again. Both methods load and rewrite the file with
 * whitespace preserved. GetKey, used by both, loads or creates the key file under a lock.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace ALNEVIO.RSProduction.Framework.Infrastructure
{
    /// <summary>
    /// Encrypts one element of an XML file in place with an RSA key kept under a name, and decrypts
    /// it again. The key lives in a file in the user's local application data (there are no key
    /// containers off Windows) and is made on first use.
    /// </summary>
    public class XmlEncryptionHelper
    {
        private static readonly object keyLock = new object();

        public void EncryptXML(string file, string keyName, string elementName)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(file);
            // Only the first element with that tag name is encrypted; when there is none, the file
            // is left as it is and not saved.
            if (!(doc.GetElementsByTagName(elementName)[0] is XmlElement element))
                return;

            using (var rsa = GetKey(keyName))
            using (var sessionKey = Aes.Create())
            {
                var encryptedKey = new EncryptedKey
                {
                    CipherData = new CipherData(EncryptedXml.EncryptKey(sessionKey.Key, rsa, true)),
                    EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncRSAOAEPUrl)
                };
                // This name is what AddKeyNameMapping in DecryptXML matches to find the RSA key.
                encryptedKey.KeyInfo.AddClause(new KeyInfoName(keyName));

                var encryptedData = new EncryptedData
                {
                    Type = EncryptedXml.XmlEncElementUrl,
                    EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncAES256Url)
                };
                encryptedData.KeyInfo.AddClause(new KeyInfoEncryptedKey(encryptedKey));
                // The false argument encrypts the whole element, not only its content, which fits
                // the XmlEncElementUrl type; Aes.Create uses a 256-bit key by default, which fits
                // the AES-256 method.
                encryptedData.CipherData.CipherValue = new EncryptedXml().EncryptData(element, sessionKey, false);

                // The false argument puts the EncryptedData in place of the element itself.
                EncryptedXml.ReplaceElement(element, encryptedData, false);
            }
            doc.Save(file);
        }

        public void DecryptXML(string file, string keyName)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(file);
            using (var rsa = GetKey(keyName))
            {
                var encrypted = new EncryptedXml(doc);
                encrypted.AddKeyNameMapping(keyName, rsa);
                // Decrypts every EncryptedData in the document, and keyName must be the name used
                // when encrypting; if that key file is gone, GetKey makes a new key that cannot
                // open the data.
                encrypted.DecryptDocument();
            }
            doc.Save(file);
        }

        private static RSA GetKey(string keyName)
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "RSProduction", "Keys");
            var path = Path.Combine(dir, keyName + ".pem");
            // The new 2048-bit key is replaced by the stored one when the key file exists.
            var rsa = RSA.Create(2048);
            // The lock stops two threads of this process from each creating a key file for the
            // same name.
            lock (keyLock)
            {
                if (File.Exists(path))
                {
                    rsa.ImportFromPem(File.ReadAllText(path));
                }
                else
                {
                    Directory.CreateDirectory(dir);
                    // The private key is saved in PEM form so that later calls load the same key;
                    // callers dispose the returned RSA.
                    File.WriteAllText(path, rsa.ExportRSAPrivateKeyPem());
                }
            }
            return rsa;
        }
    }
}
