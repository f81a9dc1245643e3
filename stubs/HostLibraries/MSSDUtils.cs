// Replacement of the host platform's utility library (MSSDUtils), written from what src/ calls:
// string helpers, invariant conversions and the password decryption of the settings.
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace MSSDUtils
{
    public static class cStrings
    {
        /// <summary>Field separator of the *ACL strings.</summary>
        public static string sMSSSEPACL = "|";
        /// <summary>End of text, which may close a field of the *ACL strings.</summary>
        public static char sMSSETX = (char)3;

        /// <summary>The n-th field of s (counted from 1), "" past the end.</summary>
        public static string sysExtractString(string s, int n, string sSep)
        {
            string[] fields = (s ?? "").Split(sSep);
            return n >= 1 && n <= fields.Length ? fields[n - 1] : "";
        }

        public static string sysLeft(string s, int n)
        {
            s = s ?? "";
            return s.Length <= n ? s : s.Substring(0, n);
        }

        /// <summary>The rest of s from a 0-based start.</summary>
        public static string sysMiddle(string s, int iStart)
        {
            s = s ?? "";
            return iStart >= s.Length ? "" : s.Substring(iStart);
        }

        /// <summary>s as an SQL string literal.</summary>
        public static string sysQuotedStr(string s)
        {
            return "'" + (s ?? "").Replace("'", "''") + "'";
        }
    }

    public static class cConversions
    {
        public static int sysStringToInt(string s)
        {
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : 0;
        }

        public static double sysStringToDouble(string s)
        {
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;
        }

        public static decimal sysStringToDecimal(string s)
        {
            return decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal d) ? d : 0;
        }

        /// <summary>A date of the sync data, yyyyMMdd with an optional HHmmss.</summary>
        public static DateTime sysLORREVEXDateToDateTime(string s)
        {
            DateTime.TryParseExact(s, new[] { "yyyyMMdd", "yyyyMMddHHmmss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d);
            return d;
        }

        /// <summary>A yyyyMMdd[HHmmss] date for SQL: format 1 is the date alone, any other the date and time.</summary>
        public static string sysMSSDateTimeFormated(string s, int iFormat)
        {
            return sysLORREVEXDateToDateTime(s).ToString(iFormat == 1 ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>An HHmmss time as HH:mm:ss, or HH:mm when bShort.</summary>
        public static string sysMSSTimeFormated(string s, bool bShort)
        {
            DateTime d = sysLORREVEXDateToDateTime("20000101" + s);
            return d.ToString(bShort ? "HH:mm" : "HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }

    public static class cEncryption
    {
        /// <summary>
        /// Opens a base64 AES-256-CBC cipher text whose key and IV are derived from the password
        /// and the salt with PBKDF2 (SHA-256, 10000 rounds). A bad input leaves sPlain empty and
        /// the reason in sMsg.
        /// </summary>
        public static void Decrypt_LORREVEX(string sCipher, string sPassword, string sSalt, out string sPlain, out string sMsg)
        {
            sPlain = "";
            sMsg = "";
            try
            {
                byte[] keyIv = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(sPassword ?? ""), Encoding.UTF8.GetBytes(sSalt ?? ""), 10000, HashAlgorithmName.SHA256, 48);
                using Aes aes = Aes.Create();
                aes.Key = keyIv[..32];
                sPlain = Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(sCipher ?? ""), keyIv[32..]));
            }
            catch (Exception ex)
            {
                sMsg = "Erro a desencriptar: " + ex.Message;
            }
        }
    }
}
