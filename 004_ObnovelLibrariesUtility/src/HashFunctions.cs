/*
 * Helpers for a 64-bit digest of a string, URL-safe Base64 text for byte arrays, integers and
 * strings, and HTML escaping. Every typed Base64Encode converts its value to bytes and hands them
 * to the byte-array overload. Every typed decoder goes through Base64DecodeToByteArray. So the
 * character substitution and padding rules live in one pair of methods.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Web;

namespace Obnovel.Libraries.Utility
{
    public static class HashFunctions
    {
        public static long GetInt64HashCode(this string strText)
        {
            long hashCode = 0;

            // Null and empty input skip hashing and return 0, the same value any other string
            // yields if its fold happens to be zero.
            if (!string.IsNullOrEmpty(strText))
            {
                //Unicode Encode Covering all characters
                byte[] byteContents = Encoding.Unicode.GetBytes(strText);
                // The using declaration disposes the SHA-256 provider when this block ends.
                using var hash = new SHA256CryptoServiceProvider();
                byte[] hashText = hash.ComputeHash(byteContents);

                // 32Byte hashText separate
                //hashCodeStart = 0~7  8Byte
                //hashCodeMedium = 8~15  8Byte
                //hashCodeEnd = 24~31  8Byte
                //and Fold
                long hashCodeStart = BitConverter.ToInt64(hashText, 0);
                long hashCodeMedium = BitConverter.ToInt64(hashText, 8);
                long hashCodeEnd = BitConverter.ToInt64(hashText, 24);
                // XOR keeps all 64 bits of each selected slice, so the result spans the full long
                // range, negatives included.
                hashCode = hashCodeStart ^ hashCodeMedium ^ hashCodeEnd;
            }
            return hashCode;
        }

        public static string Base64Encode(this byte[] i_value)
        {
            if (i_value == null)
                throw new ArgumentNullException("i_value");

            // Gives URL-safe text: for bytes FB FF, standard "+/8=" becomes "-_8" after trimming
            // padding and swapping '+' for '-' and '/' for '_'.
            return Convert.ToBase64String(i_value, Base64FormattingOptions.None).TrimEnd("=".ToCharArray()).Replace('+', '-').Replace('/', '_');
        }

        public static byte[] Base64DecodeToByteArray(this string i_encodedValue)
        {
            if (i_encodedValue == null)
                throw new ArgumentNullException("i_encodedValue");

            string value = i_encodedValue.Replace('_', '/').Replace('-', '+');
            // Restores padding to a multiple of four: length 3 gets one '=', length 2 gets two,
            // and length 4 gets none. Length 1 gets three, which FromBase64String rejects with a
            // FormatException.
            value += new string('=', (4 - value.Length % 4) % 4);
            return Convert.FromBase64String(value);
        }

        public static string Base64Encode(this UInt64 i_value)
        {
            // GetBytes uses the machine's byte order, and 8 bytes encode to 11 characters once the
            // single '=' is trimmed.
            return BitConverter.GetBytes(i_value).Base64Encode();
        }

        public static UInt64 Base64DecodeToUInt64(this string i_encodedValue)
        {
            // Reads the first 8 decoded bytes; fewer makes BitConverter throw, and extra bytes are
            // ignored.
            return BitConverter.ToUInt64(i_encodedValue.Base64DecodeToByteArray(), 0);
        }

        public static string Base64Encode(this Int64 i_value)
        {
            return BitConverter.GetBytes(i_value).Base64Encode();
        }

        public static Int64 Base64DecodeToInt64(this string i_encodedValue)
        {
            return BitConverter.ToInt64(i_encodedValue.Base64DecodeToByteArray(), 0);
        }

        public static string Base64Encode(this UInt32 i_value)
        {
            return BitConverter.GetBytes(i_value).Base64Encode();
        }

        public static UInt32 Base64DecodeToUInt32(this string i_encodedValue)
        {
            return BitConverter.ToUInt32(i_encodedValue.Base64DecodeToByteArray(), 0);
        }

        public static string Base64Encode(this Int32 i_value)
        {
            // Four bytes encode to 6 characters after the two '=' are trimmed.
            return BitConverter.GetBytes(i_value).Base64Encode();
        }

        public static Int32 Base64DecodeToInt32(this string i_encodedValue)
        {
            return BitConverter.ToInt32(i_encodedValue.Base64DecodeToByteArray(), 0);
        }

        public static string Base64Encode(this string i_value)
        {
            return Encoding.UTF8.GetBytes(i_value).Base64Encode();
        }

        public static string Base64DecodeToString(this string i_encodedValue)
        {
            // Bytes that are not valid UTF-8 decode to replacement characters rather than
            // throwing.
            return Encoding.UTF8.GetString(i_encodedValue.Base64DecodeToByteArray());
        }

        public static string HtmlEncode(string i_source)
        {
            // Unlike the Base64 helpers, these two are plain static methods rather than extension
            // methods.
            return HttpUtility.HtmlEncode(i_source);
        }

        public static string HtmlDecode(string i_source)
        {
            return HttpUtility.HtmlDecode(i_source);
        }
    }
}
