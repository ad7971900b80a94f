using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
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

            var decodedBytes = Convert.FromBase64String(stringToDecode);
            var decodedString = Encoding.UTF8.GetString(decodedBytes);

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
        /// Simple Symmetric key base encryption via TripleDES.
        /// Method returns a base 64 encoded string of the input data string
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
            
            var tripleDesService = new TripleDESCryptoServiceProvider();
            var cryptoMd5HashProvider = new MD5CryptoServiceProvider();

            try
            {
                var keyHash = cryptoMd5HashProvider.ComputeHash(Encoding.ASCII.GetBytes(encryptionKey));

                tripleDesService.Key = keyHash;
                tripleDesService.Mode = CipherMode.ECB;

                var inputData = Encoding.ASCII.GetBytes(dataToEncrypt);

                var transformData = tripleDesService.CreateEncryptor().TransformFinalBlock(inputData, 0, inputData.Length);
                var result = Convert.ToBase64String(transformData);

                return result;
            }
            catch (Exception exception)
            {
                throw new SecurityException($"Utility.Encrypt is failed, {exception.Message}", exception);
            }
            finally
            {
                cryptoMd5HashProvider.Dispose();
                tripleDesService.Dispose();
            }
        }

        /// <summary>
        /// Simple Symmetric key base des encrytion
        /// Method expects a base64 encoded input data string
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

            var tripleDesService = new TripleDESCryptoServiceProvider();
            var cryptoMd5HashProvider = new MD5CryptoServiceProvider();

            try
            {
                var keyHash = cryptoMd5HashProvider.ComputeHash(Encoding.ASCII.GetBytes(encryptionKey));

                tripleDesService.Key = keyHash;
                tripleDesService.Mode = CipherMode.ECB;

                var inputData = Convert.FromBase64String(encryptedData);

                var transformData = tripleDesService.CreateDecryptor().TransformFinalBlock(inputData, 0, inputData.Length);
                var result = Encoding.ASCII.GetString(transformData);

                return result;
            }
            catch (Exception exception)
            {
                throw new SecurityException($"Utility.Decrypt is failed, {exception.Message}", exception);
            }
            finally
            {
                cryptoMd5HashProvider.Dispose();
                tripleDesService.Dispose();
            }
        }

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
