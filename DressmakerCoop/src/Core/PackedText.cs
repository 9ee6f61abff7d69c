using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace DressmakerCoop.Core
{
    /// <summary>
    /// Text packed as base64 of deflated UTF-8, so it can sit inside a JSON string.
    /// </summary>
    public static class PackedText
    {
        public static string Pack(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            using (var packed = new MemoryStream())
            {
                using (var deflate = new DeflateStream(packed, CompressionMode.Compress))
                    deflate.Write(bytes, 0, bytes.Length);
                return Convert.ToBase64String(packed.ToArray());
            }
        }

        /// <summary>
        /// Text that is not base64 throws FormatException; bytes that do not inflate throw
        /// InvalidDataException.
        /// </summary>
        public static string Unpack(string packed)
        {
            using (var deflate = new DeflateStream(new MemoryStream(Convert.FromBase64String(packed)), CompressionMode.Decompress))
            using (var text = new MemoryStream())
            {
                deflate.CopyTo(text);
                return Encoding.UTF8.GetString(text.ToArray());
            }
        }
    }
}
