/*
 * Unit tests pin down the behaviour of the Security and DataLayer helpers by calling each with
 * fixed inputs and asserting exact outputs. Covered are system info, page-name extraction, SQL
 * mark stripping, encryption round trips, query-string key removal, random codes, amounts in words
 * and Base64 text.
 */
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using SqlDBHelper;
using Xunit;

namespace Tests
{
    public class UtilityTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets a fresh Security.
        /// </summary>
        private Security security = new Security();

        [Fact]
        public void SystemInfoAndPageName()
        {
            Assert.StartsWith("Machine name:" + System.Environment.MachineName + ", Machine Operating System Version :", security.GetSystemInfo());
            Assert.Contains(", User Curruntly Logged On OS :" + System.Environment.UserName, security.GetSystemInfo());
            // Only the last path segment is expected back.
            Assert.Equal("Default.aspx", security.GetCurrentPageName("/site/admin/Default.aspx"));
        }

        [Fact]
        public void SqlInjectionStripsMarks()
        {
            // Quotes, "--", parentheses, angle brackets, pipe and semicolon are removed and the
            // ends trimmed, while inner spaces stay.
            Assert.Equal("x OR 1=1 droptable", security.sql_injection(" x' OR 1=1 --(drop<table>|;) "));
        }

        [Fact]
        public void EncryptRoundTripAndWrongCipher()
        {
            string cipher = security.Encrypt("Pay 100 to Rāj");
            Assert.NotEqual("Pay 100 to Rāj", cipher);
            // Decrypt must accept ciphertext whose '+' signs became spaces, as URL query decoding
            // does.
            Assert.Equal("Pay 100 to Rāj", security.Decrypt(cipher.Replace("+", " ")));
            Assert.ThrowsAny<System.Exception>(() => security.Decrypt("bm90IGEgY2lwaGVy"));
        }

        [Fact]
        public void NewQueryStringWithAndWithoutKey()
        {
            NameValueCollection query = new NameValueCollection { { "id", "7" }, { "Token", "abc" }, { "page", "2" } };
            bool found;
            // Key matching ignores case ("token" removes "Token"), and the remaining pairs keep
            // their order.
            Assert.Equal("id=7&page=2", Security.GetNewQueryString(query, "token", out found));
            Assert.True(found);
            Assert.Equal("id=7&Token=abc&page=2", Security.GetNewQueryString(query, "sort", out found));
            Assert.False(found);
        }

        [Fact]
        public void RandomCodeShape()
        {
            string first = security.GetRandomCode();
            // The code is four lowercase letters, four digits, then two uppercase letters.
            Assert.Matches(new Regex("^[a-z]{4}[0-9]{4}[A-Z]{2}$"), first);
            Assert.NotEqual(first, security.GetRandomCode());
        }

        [Fact]
        public void AmountInWords()
        {
            DataLayer dataLayer = new DataLayer();
            Assert.Equal("Twenty  ", dataLayer.ConvertToWords(20));
            Assert.Equal("Nine  Hundred  Ninty  Nine  ", dataLayer.ConvertToWords(999));
            Assert.Equal("One  Lakh  ", dataLayer.ConvertToWords(100000));
            Assert.Equal("One  Crore  Twenty  Three  Lakh  Fourty  Five  Thousand  Six  Hundred  Seventy  Eight  ", dataLayer.ConvertToWords(12345678));
            // Indian grouping applies: 2002000000 is 2 arab (2×10^9) plus 2000000, which is 20
            // lakh, with two spaces after every word.
            Assert.Equal("Two  Arab  Twenty  Lakh  ", dataLayer.ConvertToWords(2002000000));
        }

        [Fact]
        public void Base64StringRoundTripAndBadInput()
        {
            DataLayer dataLayer = new DataLayer();
            Assert.Equal("dXNlcjE6cGFzcw==", dataLayer.EnryptString("user1:pass"));
            Assert.Equal("user1:pass", dataLayer.DecryptString("dXNlcjE6cGFzcw=="));
            Assert.Equal("José", dataLayer.DecryptString(dataLayer.EnryptString("José")));
            // Text that is not valid Base64 raises FormatException rather than returning a value.
            Assert.Throws<System.FormatException>(() => dataLayer.DecryptString("not base64!"));
        }
    }
}
