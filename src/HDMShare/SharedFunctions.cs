/*
 * Shared helpers for string encryption and for the gate connection. CryptString and DecryptString
 * run AES with a key and an IV both hashed from one key string, so a text must be decrypted with
 * the same key string it was encrypted with. ConnectToTheGate uses CryptString to build a
 * short-lived token for Options, loads the options, and connects the singleton gate client with a
 * tag naming the proxy and the master signature.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using RdtGateLib;

namespace HDMShare
{
    public static class SharedFunctions
    {
        #region Crypt
        private static SymmetricAlgorithm CreateCrypter(String inKey)
        {
            Aes theCrypter = Aes.Create();
            Byte[] KeyBytes = Encoding.UTF8.GetBytes(inKey);
            // SHA-256 gives the 32-byte key for AES-256 and MD5 the 16-byte, block-sized IV, both
            // taken from the UTF-8 bytes of the key string.
            theCrypter.Key = SHA256.Create().ComputeHash(KeyBytes);
            theCrypter.IV = MD5.Create().ComputeHash(KeyBytes);
            return theCrypter;
        }
        public static String CryptString(String inString, String inKey)
        {
            Byte[] PlainBytes = Encoding.UTF8.GetBytes(inString);
            using (SymmetricAlgorithm theCrypter = CreateCrypter(inKey))
            {
                // The default PKCS7 padding rounds up to whole 16-byte blocks: a 19-byte text
                // becomes 32 bytes, which is 44 Base64 characters.
                return Convert.ToBase64String(theCrypter.CreateEncryptor().TransformFinalBlock(PlainBytes, 0, PlainBytes.Length));
            }
        }
        public static String DecryptString(String inString, String inKey)
        {
            Byte[] CryptBytes = Convert.FromBase64String(inString);
            using (SymmetricAlgorithm theCrypter = CreateCrypter(inKey))
            {
                // Text that is not Base64 throws FormatException in FromBase64String, and a wrong
                // key usually fails the padding check with a CryptographicException.
                return Encoding.UTF8.GetString(theCrypter.CreateDecryptor().TransformFinalBlock(CryptBytes, 0, CryptBytes.Length));
            }
        }
        #endregion

        #region Gate
        public static tClientDataDefault ConvertClientDataToClientDataDefault(Byte[] inData)
        {
            return (tClientDataDefault)HDMComDll.ByteArrayToStructure(inData, typeof(tClientDataDefault));
        }

        // The client's name: its first NameLen bytes, no more than the name field holds
        public static String GetClientName(tClientDataDefault inClientData)
        {
            // Example: NameLen 70 with a 64-byte Name reads all 64 bytes, a negative NameLen reads
            // none, and trailing NUL characters are trimmed off.
            return Encoding.Default.GetString(inClientData.Name, 0, Math.Min(Math.Max(inClientData.NameLen, 0), inClientData.Name.Length)).TrimEnd(new Char[] { (Char)0x00 });
        }

        // The namespaces that HandlingWrapper.OnPackageUpdate handles
        public static void RegisterNeededNamespaces(GateClient inGateClient)
        {
            foreach (String NamespaceName in new String[] { "RENLETIA", "RENLETIA_EXTENDEDDATA", "RENLETIATrial", "RENLETIATrial_EXTENDEDDATA",
                                                            "ROOM", "ROOMIMAGE", "ROOMCLIENTS", "WORKGROUPCLIENTS" })
            {
                inGateClient.registerNamespace(NamespaceName);
            }
        }

        public static String ConnectToTheGate(String inMasterSignature)
        {
            Options theOptions = new Options();
            // The token is the current time plus 20,000,000 ticks, that is two seconds, encrypted.
            // The tests show Options loads nothing when given a token that has already passed.
            theOptions.Authenticate(CryptString(Convert.ToString(DateTime.Now.Ticks + 20000000), "OPTIONS_AUTH_KEY_PLACEHOLDER"));
            theOptions.LoadOptions();
            String ConnectTag = "Proxy=" + theOptions.Proxy + ";Master=" + inMasterSignature + ";";
            // Creates the singleton if it does not exist yet, so this can be the first call that
            // touches HDMComDll.
            HDMComDll.GetInstance(true).theGateClient.connect(ConnectTag);
            return ConnectTag;
        }
        #endregion
    }
}
