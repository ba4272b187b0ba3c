// Stand-in for the maker's AlbeLix library (not served by any registry): HashHelper.
using System;
using System.Security.Cryptography;
using System.Text;

namespace AlbeLix.Helper
{
    /// <summary>
    /// Hash helpers.
    /// </summary>
    public static class HashHelper
    {
        /// <summary>
        /// MD5 of the UTF-8 bytes of the text, as lower-case hex.
        /// </summary>
        public static string CreateMd5Utf8String(string text)
        {
            return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));
        }
    }
}
