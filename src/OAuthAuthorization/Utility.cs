/*
 * Helpers used by the token code: JSON to dictionary, XML reshaping (linearizing for the assertion
 * and indenting after base64 decoding), UTF-8 base64 conversion, password-based authenticated
 * encryption and a plain file log. Unqualified SecurityException here binds to
 * System.Security.SecurityException through the System.Security import, not to the Model type, so
 * callers catching Model.SecurityException do not catch these. Encrypt and Decrypt share one byte
 * layout and one key-derivation order, and must change together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;

namespace OAuth.Authorization
{
    public static class Utility
    {
        /// <summary>
        /// Converst Json string to Dictionary
        /// </summary>
        /// <param name="jsonInput"></param>
        /// <returns></returns>
        public static Dictionary<string, object> DeserializeJsonToDictionary(string jsonInput)
        {
            if (string.IsNullOrEmpty(jsonInput))
            {
                throw new SecurityException("Utility.DeserializeJsonToDictionary is failed, json string is null or empty");
            }

            var serializer = new JavaScriptSerializer();
            // DeserializeObject returns a Dictionary for a JSON object. A top-level array or
            // scalar makes this cast throw InvalidCastException, and malformed JSON throws from
            // the serializer.
            var dictionaryObject = (Dictionary<string, object>)serializer.DeserializeObject(jsonInput);
            return dictionaryObject;
        }

        /// <summary>
        /// Format the xml input
        /// </summary>
        /// <returns></returns>
        public static string LinearizeXml(string inputXml)
        {
            if (string.IsNullOrEmpty(inputXml))
            {
                throw new SecurityException("Utility.DeserializeJsonToDictionary is failed, inputXml string is null or empty");
            }

            var stringBuilder = new StringBuilder();
            var document = new XmlDocument();
            // LoadXml without PreserveWhitespace drops whitespace-only text between elements. The
            // writer below adds no indentation or newlines and omits the XML declaration, so
            // indented input comes out on one line, while whitespace inside text content is kept.
            document.LoadXml(inputXml);

            var settings = new XmlWriterSettings
            {
                Indent = false,
                NewLineChars = string.Empty,
                OmitXmlDeclaration = true
            };

            using (var writer = XmlWriter.Create(stringBuilder, settings))
            {
                document.Save(writer);
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Encodes string to Base64 format
        /// </summary>
        /// <returns></returns>
        public static string EncodeToBase64(string stringToEncode)
        {
            if (string.IsNullOrEmpty(stringToEncode))
            {
                throw new SecurityException("Utility.EncodeToBase64 is failed, stringToEncode string is null or empty");
            }

            // Encodes the UTF-8 bytes of the text as standard padded base64; DecodeFromBase64
            // reverses this.
            var encodedBytes = Encoding.UTF8.GetBytes(stringToEncode);
            var encodedString = Convert.ToBase64String(encodedBytes);

            return encodedString;
        }

        /// <summary>
        /// Decodes the Base64 format string
        /// </summary>
        /// <returns></returns>
        public static string DecodeFromBase64(string stringToDecode, bool formatXml = false)
        {
            if (string.IsNullOrEmpty(stringToDecode))
            {
                throw new SecurityException("Utility.DecodeFromBase64 is failed, stringToDecode string is null or empty");
            }

            // Invalid base64 throws FormatException here, unwrapped.
            var decodedBytes = Convert.FromBase64String(stringToDecode);
            var decodedString = Encoding.UTF8.GetString(decodedBytes);

            // formatXml runs the decoded text through FormatXmlString, which needs well-formed XML
            // and otherwise throws XmlException.
            if (formatXml)
                decodedString = FormatXmlString(decodedString);

            return decodedString;
        }

        /// <summary>
        /// Formats the XML with proper indentation
        /// </summary>
        /// <returns></returns>
        public static string FormatXmlString(string xml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                throw new SecurityException("Utility.FormatXmlString is failed, xml string is null or empty");
            }
            
            var document = new XmlDocument();
            var builder = new StringBuilder();
            
            document.LoadXml(xml);

            using (var writer = new StringWriter(builder))
            {
                // Indented formatting puts each element on its own line. WriteTo also writes back
                // any XML declaration that was in the input.
                using (var xmlWriter = new XmlTextWriter(writer)
                {
                    Formatting = System.Xml.Formatting.Indented
                })
                {
                    document.WriteTo(xmlWriter);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Simple Symmetric key base encryption via AES, with a salted PBKDF2 key and an HMAC.
        /// Method returns a base 64 encoded string of the salt, IV, encrypted data and HMAC
        /// </summary>
        /// <returns></returns>
        public static string Encrypt(string dataToEncrypt, string encryptionKey)
        {
            if (string.IsNullOrEmpty(dataToEncrypt))
            {
                throw new SecurityException("Utility.Encrypt is failed, dataToEncrypt string is null or empty");
            }

            if (string.IsNullOrEmpty(encryptionKey))
            {
                throw new SecurityException("Utility.Encrypt is failed, encryptionKey string is null or empty");
            }
            
            var aesService = Aes.Create();
            // A salt size of 16 makes Rfc2898DeriveBytes generate a random 16-byte salt, stretched
            // with 10000 SHA-256 iterations. The first GetBytes(32) becomes the AES-256 key, and
            // the later GetBytes(32) continues the same stream to give a separate HMAC key.
            // Decrypt must draw the two keys in the same order.
            var keyDerivation = new Rfc2898DeriveBytes(encryptionKey, 16, 10000, HashAlgorithmName.SHA256);

            try
            {
                aesService.Key = keyDerivation.GetBytes(32);
                aesService.Mode = CipherMode.CBC;

                var inputData = Encoding.UTF8.GetBytes(dataToEncrypt);

                // Aes.Create supplies a random IV and PKCS7 padding by default, so the ciphertext
                // is rounded up to a multiple of 16 bytes.
                var transformData = aesService.CreateEncryptor().TransformFinalBlock(inputData, 0, inputData.Length);
                // The layout is salt (16) | IV (16) | ciphertext, and Decrypt reads the parts back
                // at these fixed offsets.
                var message = keyDerivation.Salt.Concat(aesService.IV).Concat(transformData).ToArray();
                // The HMAC-SHA256 tag over salt, IV and ciphertext adds 32 bytes. For example, 5
                // bytes of text pad to 16, giving 16+16+16+32 = 80 bytes, which is 108 base64
                // characters.
                var result = Convert.ToBase64String(message.Concat(new HMACSHA256(keyDerivation.GetBytes(32)).ComputeHash(message)).ToArray());

                return result;
            }
            catch (Exception exception)
            {
                throw new SecurityException($"Utility.Encrypt is failed, {exception.Message}", exception);
            }
            finally
            {
                keyDerivation.Dispose();
                aesService.Dispose();
            }
        }

        /// <summary>
        /// Simple Symmetric key base AES decryption
        /// Method expects a base64 encoded input data string from Encrypt
        /// </summary>
        /// <returns></returns>
        public static string Decrypt(string encryptedData, string encryptionKey)
        {
            if (string.IsNullOrEmpty(encryptedData))
            {
                throw new SecurityException("Utility.Encrypt is failed, encryptedData string is null or empty");
            }

            if (string.IsNullOrEmpty(encryptionKey))
            {
                throw new SecurityException("Utility.Encrypt is failed, encryptionKey string is null or empty");
            }

            var aesService = Aes.Create();
            Rfc2898DeriveBytes keyDerivation = null;

            try
            {
                var inputData = Convert.FromBase64String(encryptedData);
                // The first 16 bytes are the salt, so the same password re-derives the AES key and
                // then the HMAC key in Encrypt's order.
                keyDerivation = new Rfc2898DeriveBytes(encryptionKey, inputData.Take(16).ToArray(), 10000, HashAlgorithmName.SHA256);

                aesService.Key = keyDerivation.GetBytes(32);
                aesService.Mode = CipherMode.CBC;
                // Bytes 16 to 31 are the IV.
                aesService.IV = inputData.Skip(16).Take(16).ToArray();

                // message is salt, IV and ciphertext, that is, everything except the trailing
                // 32-byte tag. The tag is checked before any decryption, so altered data or a
                // wrong key fails with CryptographicException, which is wrapped below.
                var message = inputData.Take(inputData.Length - 32).ToArray();
                if (!new HMACSHA256(keyDerivation.GetBytes(32)).ComputeHash(message).SequenceEqual(inputData.Skip(message.Length)))
                {
                    throw new CryptographicException("the data is changed or the key is wrong");
                }

                // The ciphertext starts at offset 32 and is message.Length - 32 bytes long; for
                // example, an 80-byte input gives a 48-byte message and 16 bytes of ciphertext.
                var transformData = aesService.CreateDecryptor().TransformFinalBlock(inputData, 32, message.Length - 32);
                var result = Encoding.UTF8.GetString(transformData);

                return result;
            }
            catch (Exception exception)
            {
                // Every failure in the try, including bad base64 and padding errors, becomes
                // System.Security.SecurityException carrying the inner message.
                throw new SecurityException($"Utility.Decrypt is failed, {exception.Message}", exception);
            }
            finally
            {
                keyDerivation?.Dispose();
                aesService.Dispose();
            }
        }

        /// <summary>
        /// Writes msg as one line to Log.txt in the directory of the executing assembly. It appends
        /// by default or replaces the file when append is false, and any I/O failure is rethrown as
        /// SecurityException.
        /// </summary>
        public static void LogAction(string msg, bool append = true)
        {
            try
            {
                var exeLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var sw = new StreamWriter(Path.Combine(exeLocation, "Log.txt"), append);
                sw.WriteLine(msg);
                sw.Close();
            }
            catch (Exception exception)
            {
                throw new SecurityException($"Utility.LogAction is failed, {exception.Message}", exception);
            }
        }
    }
}
