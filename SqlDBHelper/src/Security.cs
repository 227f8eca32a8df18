/*
 * Gathers small web helpers: describing the host machine, taking a file name from a path,
 * stripping a set of punctuation characters from input, AES encryption and decryption, rebuilding
 * a query string without one key, and making random codes. Encrypt and Decrypt derive their AES
 * key and IV in the same way from a fixed passphrase and salt, so Decrypt reads back what Encrypt
 * wrote when both keep those values. The random-code members share one static cryptographic
 * generator through NextSecureInt.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Collections.Specialized;
using System.Security.Cryptography;


namespace SqlDBHelper
{
    public class Security
    {
        /// <summary>
        /// Joins machine name, OS version, user domain and user name into one comma-separated line.
        /// </summary>
        public string GetSystemInfo()
        {
            String info = "";

            info = "Machine name:" + System.Environment.MachineName.ToString();
            info = info + ", Machine Operating System Version :" + System.Environment.OSVersion.ToString();
            info = info + ", User Domain Name :" + System.Environment.UserDomainName.ToString();
            info = info + ", User Curruntly Logged On OS :" + System.Environment.UserName.ToString();
            return info;
        }


        /// <summary>
        /// Returns the last segment of the path, e.g. /shop/Cart.aspx gives Cart.aspx; the file
        /// does not have to exist.
        /// </summary>
        public string GetCurrentPageName(string sPath)
        {

            System.IO.FileInfo oInfo = new System.IO.FileInfo(sPath);

            string sRet = oInfo.Name;

            return sRet;

        }
        /// <summary>
        /// Trims the value and removes every ' - ( ) &lt; &gt; | and ; character, e.g. "O'Brien -x"
        /// becomes "OBrien x". A null value throws NullReferenceException.
        /// </summary>
        public string sql_injection(string value)
        {
            value = value.Trim().ToString().Replace("'", "").Replace("-", "");
            value = value.Trim().ToString().Replace("(", "").Replace(")", "");
            value = value.Trim().ToString().Replace("<", "").Replace(">", "");
            value = value.Trim().ToString().Replace("|", "").Replace(";", "");

            return value;
        }
        public string Encrypt(string stringToEncrypt)
        {
            try
            {
                string VIKey = "ENCRYPTION_KEY_PLACEHOLDER";
                // Encoding.Unicode (UTF-16) here must match the decoding in Decrypt.
                byte[] ClearText = System.Text.Encoding.Unicode.GetBytes(stringToEncrypt);
                using (var aes = Aes.Create())
                {
                    // Key and IV come from one PBKDF2 stream in this order, first 32 bytes and
                    // then 16. Decrypt repeats the same two calls, and swapping them would yield a
                    // different key.
                    var pdb = new Rfc2898DeriveBytes(VIKey, Encoding.ASCII.GetBytes("SALT_PLACEHOLDER"));
                    aes.Key = pdb.GetBytes(32);
                    aes.IV = pdb.GetBytes(16);
                    using (var ms = new MemoryStream())
                    {
                        using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                        {
                            cs.Write(ClearText, 0, ClearText.Length);
                            // Closing the CryptoStream flushes the final padded block into ms
                            // before ToArray reads it.
                            cs.Close();
                        }
                        stringToEncrypt = Convert.ToBase64String(ms.ToArray());
                    }
                }
                return stringToEncrypt;
            }
            catch
            {
                throw;
            }
        }

        public string Decrypt(string stringToDecrypt)
        {
            try
            {
                string VIKey = "ENCRYPTION_KEY_PLACEHOLDER";

                // A '+' in Base64 text arrives as a space after URL decoding, so spaces are turned
                // back into '+' before parsing.
                stringToDecrypt = stringToDecrypt.Replace(" ", "+");
                byte[] cipherBytes = Convert.FromBase64String(stringToDecrypt);
                using (var aes = Aes.Create())
                {
                    var pdb = new Rfc2898DeriveBytes(VIKey, Encoding.ASCII.GetBytes("SALT_PLACEHOLDER"));
                    aes.Key = pdb.GetBytes(32);
                    aes.IV = pdb.GetBytes(16);
                    using (var ms = new MemoryStream())
                    {
                        using (var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write))
                        {
                            cs.Write(cipherBytes, 0, cipherBytes.Length);
                            cs.Close();
                        }
                        stringToDecrypt = Encoding.Unicode.GetString(ms.ToArray());
                    }
                }
                return stringToDecrypt;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Rebuilds the query string without any entry whose key equals removeKey, ignoring case,
        /// and URL-encodes each kept key and value. For example, a=1&amp;B=2 with removeKey b gives
        /// a=1 and sets isKeyFound. The trailing &amp; is trimmed.
        /// </summary>
        public static string GetNewQueryString(NameValueCollection queryString, string removeKey, out bool isKeyFound)
        {
            string q = string.Empty;
            isKeyFound = false;
            for (int i = 0; i < queryString.Count; i++)
            {
                if (!string.Equals(queryString.GetKey(i), removeKey, StringComparison.OrdinalIgnoreCase))
                {
                    q = q + System.Net.WebUtility.UrlEncode(queryString.GetKey(i)) + "=" + System.Net.WebUtility.UrlEncode(queryString.Get(i)) + "&";
                }
                else
                    isKeyFound = true;
            }

            return q.TrimEnd('&');

        }

        private static readonly RNGCryptoServiceProvider secureRandom = new RNGCryptoServiceProvider();

        /// <summary>
        /// Returns a value from min up to max - 1, taken from four random bytes, and returns min
        /// when max is not above min. The subtraction is done in long so that even int.MinValue to
        /// int.MaxValue fits the uint range; (1000, 9999) gives 1000 to 9998.
        /// </summary>
        private static int NextSecureInt(int min, int max)
        {
            if (max <= min)
                return min;
            byte[] buffer = new byte[4];
            secureRandom.GetBytes(buffer);
            uint range = (uint)((long)max - min);
            return (int)(min + BitConverter.ToUInt32(buffer, 0) % range);
        }

        /// <summary>
        /// Each character is A to Z, from 65 plus 0 to 25, and the whole string is lower-cased on
        /// request.
        /// </summary>
        private string RandomString(int size, bool lowerCase)
        {
            StringBuilder builder = new StringBuilder();
            char ch;
            for (int i = 0; i < size; i++)
            {
                ch = Convert.ToChar(65 + NextSecureInt(0, 26));
                builder.Append(ch);
            }
            if (lowerCase)
                return builder.ToString().ToLower();
            return builder.ToString();
        }

        private int RandomNumber(int min, int max)
        {
            return NextSecureInt(min, max);
        }

        /// <summary>
        /// Builds ten characters: four lower-case letters, a number from 1000 to 9998 and two
        /// upper-case letters, e.g. kqzd4821MX.
        /// </summary>
        public string GetRandomCode()
        {
            StringBuilder builder = new StringBuilder();

            builder.Append(RandomString(4, true));
            builder.Append(RandomNumber(1000, 9999));
            builder.Append(RandomString(2, false));

            return builder.ToString();
        }


        private byte[] key = { };
        private byte[] IV = { 0x12, 0x34, 0x56, 0x78, 0x90, 0xab, 0xcd, 0xef };
    }
}
