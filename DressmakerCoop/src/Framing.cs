/*
 * Sends and receives single JSON-encoded values over a stream as length-prefixed frames. Write
 * encodes the value, rejects oversized payloads, then writes the prefix and the payload. Read
 * takes the prefix, validates it, then decodes exactly that many bytes. ReadExact supplies the
 * exact-length reads that both Read and SecureChannel depend on.
 */
using System;
using System.IO;
using System.Net;

namespace DressmakerCoop
{
    // Plain length-prefixed frames: a 4-byte big-endian length, then the payload.
    public static class Framing
    {
        /// <summary>
        /// An 8 MiB payload cap (8 × 1024 × 1024), checked on both write and read, and reused by
        /// SecureChannel.
        /// </summary>
        public const int MaxBytes = 8388608;

        public static void Write<T>(Stream stream, T value)
        {
            var payload = Json.Encode(value);
            if (payload.Length > MaxBytes) throw new InvalidDataException("Frame too large");
            var length = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(payload.Length));
            stream.Write(length, 0, length.Length);
            stream.Write(payload, 0, payload.Length);
        }

        public static T Read<T>(Stream stream)
        {
            var length = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(ReadExact(stream, 4), 0));
            // This rejects zero-length frames, and a prefix with its top bit set decodes as
            // negative and is rejected too.
            if (length < 1 || length > MaxBytes) throw new InvalidDataException("Invalid frame length");
            return Json.Decode<T>(ReadExact(stream, length));
        }

        public static byte[] ReadExact(Stream stream, int count)
        {
            var buffer = new byte[count];
            var offset = 0;
            while (offset < count)
            {
                var read = stream.Read(buffer, offset, count - offset);
                // A zero-byte read means the stream ended mid-frame, and without this throw the
                // loop would spin forever.
                if (read == 0) throw new EndOfStreamException();
                offset += read;
            }
            return buffer;
        }
    }
}
