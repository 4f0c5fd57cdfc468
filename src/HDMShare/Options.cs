/*
 * Options reads settings from Options.ini beside the program and checks a licence string against
 * them. Authenticate must succeed before LoadOptions, or LoadOptions returns without reading
 * anything and every field stays null. GetLicense then uses the loaded License and
 * MasterSignature.
 */
using System;
using System.Globalization;
using System.IO;

namespace HDMShare
{
    public class Options
    {
        #region Variablen
        private const String AuthKey = "OPTIONS_AUTH_KEY_PLACEHOLDER";
        private Boolean IsAuthenticated = false;
        private String License;

        public String MasterSignature;
        public String UpdateSendIP;
        public String Proxy;
        #endregion

        // inToken: CryptString of a tick count shortly ahead; accepted only while that time has not passed
        public void Authenticate(String inToken)
        {
            try
            {
                // Any failure to decrypt or to parse a number gives false. A later failed call
                // also undoes an earlier success.
                IsAuthenticated = Convert.ToInt64(SharedFunctions.DecryptString(inToken, AuthKey)) >= DateTime.Now.Ticks;
            }
            catch (Exception)
            {
                IsAuthenticated = false;
            }
        }

        // Options.ini beside the program: key=value lines
        public void LoadOptions()
        {
            if (!IsAuthenticated)
            {
                return;
            }
            // Lines whose key matches no case, blank lines among them, are skipped. A repeated key
            // keeps its last value.
            foreach (String Line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Options.ini")))
            {
                // Splitting at most twice keeps any further '=' inside the value.
                String[] KeyAndValue = Line.Split(new Char[] { '=' }, 2);
                switch (KeyAndValue[0].Trim())
                {
                    case "MasterSignature":
                        MasterSignature = KeyAndValue[1].Trim();
                        break;
                    case "UpdateSendIP":
                        UpdateSendIP = KeyAndValue[1].Trim();
                        break;
                    case "Proxy":
                        Proxy = KeyAndValue[1].Trim();
                        break;
                    case "License":
                        License = KeyAndValue[1].Trim();
                        break;
                }
            }
        }

        // The licence decrypts to "<MasterSignature>;<expiry yyyy-MM-dd>"; valid for this master until that day
        public String GetLicense()
        {
            try
            {
                // Any exception, such as having fewer than two parts or a date that does not
                // match, ends in the empty result.
                String[] LicenseParts = SharedFunctions.DecryptString(License, AuthKey).Split(';');
                if (LicenseParts[0] == MasterSignature &&
                    DateTime.ParseExact(LicenseParts[1], "yyyy-MM-dd", CultureInfo.InvariantCulture) >= DateTime.Today)
                {
                    // This returns the stored, still-encrypted string, not the decrypted parts.
                    return License;
                }
            }
            catch (Exception)
            {
            }
            return String.Empty;
        }
    }
}
