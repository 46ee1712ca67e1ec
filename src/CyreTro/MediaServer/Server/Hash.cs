using System.Security.Cryptography;
using System.Text;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// MD5 digest of some bytes, written as 32 lower-case hex digits.
    /// </summary>
    public class Hash : IHash
    {
        private readonly string iValue;

        public Hash(byte[] aBytes)
        {
            var value = new StringBuilder();

            using (var md5 = MD5.Create())
            {
                foreach (byte b in md5.ComputeHash(aBytes))
                {
                    value.Append(b.ToString("x2"));
                }
            }

            iValue = value.ToString();
        }

        public bool IsEqualsTo(IHash aValue)
        {
            return aValue != null && aValue.ToString() == iValue;
        }

        public override string ToString()
        {
            return iValue;
        }
    }

    public static class HashExtensions
    {
        /// <summary>
        /// The hash of the text's UTF-8 bytes, as new Hash(bytes).ToString() gives it.
        /// </summary>
        public static string Hash(this string aValue)
        {
            return new Hash(Encoding.UTF8.GetBytes(aValue)).ToString();
        }
    }
}
