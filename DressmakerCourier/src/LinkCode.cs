using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DressmakerCourier
{
    // The whole pairing between a party and a shop in one string the player can
    // read aloud, write down, or paste.
    //
    //   COURIER-<43 base64url characters>
    //
    // Five values are drawn from the same 32 bytes:
    //
    //   topic   names the private ntfy channel for this link
    //   encrypt keys AES-256-CBC
    //   mac     keys an HMAC-SHA256 over iv+ciphertext (encrypt-then-MAC)
    //   id      names this link
    //   stamp   a positive number derived from the code
    public sealed class LinkCode
    {
        public const string Prefix = "COURIER-";

        readonly byte[] secret;
        readonly byte[] encryptKey;
        readonly byte[] macKey;

        public readonly string Code;
        public readonly string Id;
        public readonly string Topic;
        public readonly int Stamp;

        LinkCode(byte[] secret)
        {
            this.secret = secret;
            // The code is unpadded base64url: 32 bytes make exactly 43 characters.
            Code = Prefix + Convert.ToBase64String(secret).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            Id = Hex(Derive("id")).Substring(0, 16);
            Topic = "dmcourier-" + Hex(Derive("topic")).Substring(0, 32);
            encryptKey = Derive("encrypt");
            macKey = Derive("mac");
            // Never 0 or negative.
            Stamp = (int)(BitConverter.ToUInt32(Derive("stamp"), 0) % 2000000000u) + 1;
        }

        public static LinkCode Create()
        {
            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return new LinkCode(bytes);
        }

        // Accepts the code with or without its prefix.
        public static LinkCode Parse(string text)
        {
            if (text == null) return null;
            text = text.Trim();
            if (text.StartsWith(Prefix, StringComparison.Ordinal)) text = text.Substring(Prefix.Length);
            // The length and charset check keeps anything that is not 32 bytes of base64url out
            // before decoding.
            if (text.Length != 43 || text.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '_')) return null;
            // One "=" restores the padding that 43 characters need to decode as 32 bytes.
            try { return new LinkCode(Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/') + "=")); }
            catch (FormatException) { return null; }
        }

        byte[] Derive(string purpose)
        {
            // Each purpose is an HMAC of its own label under the secret, so the topic and id can
            // be public without giving away the keys.
            using (var hmac = new HMACSHA256(secret))
                return hmac.ComputeHash(Encoding.ASCII.GetBytes("dressmaker-courier/" + purpose));
        }

        static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }

        public string Seal(byte[] plain)
        {
            var iv = new byte[16];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(iv);
            byte[] cipher;
            using (var aes = Aes()) using (var encryptor = aes.CreateEncryptor(encryptKey, iv)) cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
            var body = new byte[16 + cipher.Length + 32];
            Buffer.BlockCopy(iv, 0, body, 0, 16);
            Buffer.BlockCopy(cipher, 0, body, 16, cipher.Length);
            using (var hmac = new HMACSHA256(macKey))
                Buffer.BlockCopy(hmac.ComputeHash(body, 0, 16 + cipher.Length), 0, body, 16 + cipher.Length, 32);
            return Convert.ToBase64String(body);
        }

        // Returns null when the message is not this pair's, so another link's
        // traffic sharing the topic is simply ignored.
        public byte[] Open(string text)
        {
            byte[] body;
            try { body = Convert.FromBase64String(text); } catch (FormatException) { return null; }
            // The smallest valid body is iv 16 + one cipher block 16 + mac 32 = 64 bytes; the
            // cipher part must be whole 16-byte blocks.
            if (body.Length < 16 + 16 + 32 || (body.Length - 48) % 16 != 0) return null;
            byte[] mac;
            using (var hmac = new HMACSHA256(macKey)) mac = hmac.ComputeHash(body, 0, body.Length - 32);
            int diff = 0;
            // Every byte is compared, so the time taken does not depend on where the first
            // difference is.
            for (int i = 0; i < 32; i++) diff |= mac[i] ^ body[body.Length - 32 + i];
            // The MAC is checked before anything is decrypted, so a changed message is never
            // decrypted.
            if (diff != 0) return null;
            var iv = new byte[16];
            Buffer.BlockCopy(body, 0, iv, 0, 16);
            try
            {
                using (var aes = Aes()) using (var decryptor = aes.CreateDecryptor(encryptKey, iv))
                    return decryptor.TransformFinalBlock(body, 16, body.Length - 48);
            }
            catch (CryptographicException) { return null; }
        }

        static SymmetricAlgorithm Aes()
        {
            return new RijndaelManaged { KeySize = 256, BlockSize = 128, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 };
        }
    }
}
