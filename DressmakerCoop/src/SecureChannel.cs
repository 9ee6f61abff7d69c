using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace DressmakerCoop
{
    // Authenticated, encrypted framing for a co-op link. Both sides hold the
    // shared session key. The server proves knowledge of the key in the
    // handshake, and only then do frames flow, encrypted and authenticated
    // with keys derived from it.
    //
    // Both directions are bound to fresh randomness from each side, so a
    // captured frame cannot be replayed into a later session.
    public sealed class SecureChannel
    {
        /// <summary>
        /// Each side contributes this many random bytes, and every derived key and the server proof
        /// depend on both halves.
        /// </summary>
        const int NonceBytes = 32;
        const int IvBytes = 16;
        const int MacBytes = 32;
        /// <summary>
        /// Sent ahead of the nonce in both directions so that a peer which is not speaking this
        /// protocol fails at once instead of being read as a nonce.
        /// </summary>
        static readonly byte[] Magic = Encoding.ASCII.GetBytes("DMC1");
        /// <summary>
        /// Cache keyed by the raw session key text, so each distinct key pays the slow derivation
        /// once per process and stays held afterwards.
        /// </summary>
        static readonly ConcurrentDictionary<string, byte[]> Masters = new ConcurrentDictionary<string, byte[]>();
        readonly Stream stream;
        readonly byte[] sendKey;
        readonly byte[] sendMac;
        readonly byte[] receiveKey;
        readonly byte[] receiveMac;
        // A channel is the one exclusive owner of its stream: two threads
        // writing would interleave their 4-byte length prefixes with another
        // frame's bytes, which is not a race the stream can recover from.
        readonly object writeGate = new object();
        /// <summary>
        /// Per-direction frame counters folded into every MAC, so a frame dropped, reordered or
        /// replayed within a session fails authentication on the receiver.
        /// </summary>
        long sent, received;

        /// <summary>
        /// The four keys are derived the same way on both ends, and isClient only swaps which pair
        /// is used for sending and which for receiving. This way one side's send keys are always
        /// the other side's receive keys.
        /// </summary>
        SecureChannel(Stream stream, byte[] master, byte[] client, byte[] server, bool isClient)
        {
            this.stream = stream;
            var clientToServer = Derive(master, "client-encrypt", client, server);
            var clientToServerMac = Derive(master, "client-mac", client, server);
            var serverToClient = Derive(master, "server-encrypt", client, server);
            var serverToClientMac = Derive(master, "server-mac", client, server);
            sendKey = isClient ? clientToServer : serverToClient;
            sendMac = isClient ? clientToServerMac : serverToClientMac;
            receiveKey = isClient ? serverToClient : clientToServer;
            receiveMac = isClient ? serverToClientMac : clientToServerMac;
        }

        /// <summary>
        /// Client half of the handshake: send magic and nonce, then accept the server only if its
        /// proof matches the proof derived from the key. A wrong key or an impostor gets
        /// InvalidOperationException before any frame is exchanged.
        /// </summary>
        public static SecureChannel Client(Stream stream, string key)
        {
            var master = Master(key);
            var client = Random(NonceBytes);
            var hello = Concat(Magic, client);
            // Exactly Magic.Length + NonceBytes bytes, which is the 36 the server reads back as 4
            // then 32.
            stream.Write(hello, 0, Magic.Length + NonceBytes);
            if (!Same(Framing.ReadExact(stream, Magic.Length), 0, Magic, 0, Magic.Length))
                throw new InvalidDataException("Not a co-op session");
            var server = Framing.ReadExact(stream, NonceBytes);
            var proof = Framing.ReadExact(stream, MacBytes);
            if (!Same(proof, 0, Derive(master, "server-proof", client, server), 0, MacBytes))
                throw new InvalidOperationException("unauthorized");
            return new SecureChannel(stream, master, client, server, true);
        }

        /// <summary>
        /// Server half: the proof it sends back depends on both nonces, so it cannot be reused from
        /// an earlier session. The server does not check the client here, and a wrong client key
        /// shows up as the first frame failing authentication.
        /// </summary>
        public static SecureChannel Server(Stream stream, string key)
        {
            var master = Master(key);
            if (!Same(Framing.ReadExact(stream, Magic.Length), 0, Magic, 0, Magic.Length))
                throw new InvalidDataException("Not a co-op session");
            var client = Framing.ReadExact(stream, NonceBytes);
            var server = Random(NonceBytes);
            // Reply layout is magic, server nonce, then a 32-byte proof, in the order Client reads
            // them.
            var reply = Concat(Concat(Magic, server), Derive(master, "server-proof", client, server));
            stream.Write(reply, 0, reply.Length);
            return new SecureChannel(stream, master, client, server, false);
        }

        public void Write<T>(T value)
        {
            var payload = Json.Encode(value);
            if (payload.Length > Framing.MaxBytes) throw new InvalidDataException("Frame too large");
            // Hold the gate across the nonce, the encryption and the
            // sequence-number read together. If the sequence were read before
            // the lock, two writers could MAC the same sequence number and the
            // receiver's check would tear the session down.
            lock (writeGate)
            {
                var iv = Random(IvBytes);
                byte[] cipher;
                using (var aes = Aes())
                using (var encryptor = aes.CreateEncryptor(sendKey, iv)) cipher = encryptor.TransformFinalBlock(payload, 0, payload.Length);
                // The post-increment means the first frame carries sequence 0, matching the
                // receiver's starting count.
                var mac = Mac(sendMac, sent++, iv, cipher);
                var frame = Concat(Concat(iv, cipher), mac);
                var length = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(frame.Length));
                stream.Write(length, 0, length.Length);
                stream.Write(frame, 0, frame.Length);
            }
        }

        public T Read<T>()
        {
            var length = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(Framing.ReadExact(stream, 4), 0));
            // Lower bound: IV plus MAC plus one AES block, because PKCS7 padding always yields at
            // least 16 bytes of ciphertext. Upper bound: the largest payload plus the same
            // overhead.
            if (length < IvBytes + MacBytes + 16 || length > Framing.MaxBytes + IvBytes + MacBytes + 16)
                throw new InvalidDataException("Invalid frame length");
            var frame = Framing.ReadExact(stream, length);
            var iv = Slice(frame, 0, IvBytes);
            var cipher = Slice(frame, IvBytes, length - IvBytes - MacBytes);
            var tag = Slice(frame, length - MacBytes, MacBytes);
            // The tag is checked before decryption, so tampered ciphertext never reaches the
            // padding check.
            if (!Same(tag, 0, Mac(receiveMac, received, iv, cipher), 0, MacBytes))
                throw new InvalidDataException("Session frame failed authentication");
            // Advanced only after a frame authenticates. A failed frame throws, and the session is
            // then abandoned.
            received++;
            byte[] plain;
            using (var aes = Aes())
            using (var decryptor = aes.CreateDecryptor(receiveKey, iv)) plain = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
            return Json.Decode<T>(plain);
        }

        static SymmetricAlgorithm Aes()
        {
            return new AesManaged { KeySize = 256, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 };
        }

        // Derivation is expensive by design (it slows brute force of a weak
        // shared password), so each key is derived once and kept.
        static byte[] Master(string key)
        {
            return Masters.GetOrAdd(key, k =>
            {
                using (var kdf = new Rfc2898DeriveBytes(k, Encoding.ASCII.GetBytes("dressmaker-coop/session-key/v1"), 50000))
                    return kdf.GetBytes(32);
            });
        }

        /// <summary>
        /// HMAC keyed by the master over label, client nonce and server nonce. Changing a label
        /// string changes that key on one side only unless both sides change it together.
        /// </summary>
        static byte[] Derive(byte[] master, string label, byte[] client, byte[] server)
        {
            using (var h = new HMACSHA256(master)) return h.ComputeHash(Concat(Concat(Encoding.ASCII.GetBytes(label), client), server));
        }

        static byte[] Mac(byte[] key, long sequence, byte[] iv, byte[] cipher)
        {
            // Sequence is 8 bytes big-endian, so both ends hash the same bytes regardless of host
            // byte order.
            var number = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(sequence));
            using (var h = new HMACSHA256(key)) return h.ComputeHash(Concat(Concat(number, iv), cipher));
        }

        static byte[] Random(int count)
        {
            var bytes = new byte[count];
            using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(bytes);
            return bytes;
        }

        static byte[] Concat(byte[] a, byte[] b)
        {
            var r = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, r, 0, a.Length);
            Buffer.BlockCopy(b, 0, r, a.Length, b.Length);
            return r;
        }

        static byte[] Slice(byte[] source, int offset, int count)
        {
            var r = new byte[count];
            Buffer.BlockCopy(source, offset, r, 0, count);
            return r;
        }

        static bool Same(byte[] a, int aOffset, byte[] b, int bOffset, int count)
        {
            // Constant on purpose: a mismatch in the first byte must cost the
            // same as a match, or the proof is a timing oracle.
            var difference = 0;
            for (var i = 0; i < count; i++) difference |= a[aOffset + i] ^ b[bOffset + i];
            return difference == 0;
        }
    }
}
