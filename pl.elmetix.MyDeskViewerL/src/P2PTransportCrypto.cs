using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace pl.elmetix.MyDeskViewerL
{
    /// <summary>
    /// Seals and opens UDP-style datagrams with AES-GCM. Each packet carries a plaintext header of
    /// magic "P2E1", a 16-byte token, sid, source id, seq and payload length. The whole header is
    /// authenticated as associated data, so altering any field makes decryption fail. Keys are
    /// derived per direction from a shared 32-byte master key and the source and destination ids.
    /// The nonce is built from sid, source id and seq.
    /// </summary>
    internal static class P2PTransportCrypto
    {
        private const int TokenBytes = 16;
        private const int MasterKeyBytes = 32;
        private const int TagBytes = 16;
        /// <summary>
        /// 4 magic + 16 token + four big-endian Int32 fields = 36 bytes, so the smallest accepted
        /// datagram is 36 + 16 tag = 52 bytes.
        /// </summary>
        private const int HeaderBytes = 4 + TokenBytes + 4 + 4 + 4 + 4;

        public static bool IsEncryptedDatagram(byte[] data) => data != null && data.Length >= HeaderBytes + TagBytes &&
            data[0] == 'P' && data[1] == '2' && data[2] == 'E' && data[3] == '1';

        /// <summary>
        /// Returns the sealed packet, or null for any invalid input: wrong hex lengths, a
        /// non-positive id, seq or sid, an empty payload, non-hex text, or a null argument (which
        /// throws into the catch).
        /// </summary>
        public static byte[] TryEncryptDatagram(string tokenHex, string masterKeyHex, int sid, int sourceId, int destinationId, int seq, byte[] payload)
        {
            try
            {
                if (tokenHex.Length != TokenBytes * 2 || masterKeyHex.Length != MasterKeyBytes * 2 || sid <= 0 ||
                    sourceId <= 0 || destinationId <= 0 || seq <= 0 || payload.Length == 0)
                {
                    return null;
                }
                byte[] token = Convert.FromHexString(tokenHex);
                // Swapping source and destination gives a different key, so the two directions of
                // a session never share one.
                byte[] key = DeriveDirectionKey(Convert.FromHexString(masterKeyHex), sourceId, destinationId);
                byte[] nonce = BuildNonce(sid, sourceId, seq);
                byte[] packet = new byte[HeaderBytes + payload.Length + TagBytes];
                int offset = 0;
                packet[offset++] = (byte)'P'; packet[offset++] = (byte)'2'; packet[offset++] = (byte)'E'; packet[offset++] = (byte)'1';
                Buffer.BlockCopy(token, 0, packet, offset, token.Length); offset += token.Length;
                BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(offset, 4), sid); offset += 4;
                BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(offset, 4), sourceId); offset += 4;
                BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(offset, 4), seq); offset += 4;
                BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(offset, 4), payload.Length);
                using var gcm = new AesGcm(key, TagBytes);
                // Ciphertext is written right after the header and the 16-byte tag at the very
                // end; the header span is passed as associated data.
                gcm.Encrypt(nonce, payload, packet.AsSpan(HeaderBytes, payload.Length), packet.AsSpan(HeaderBytes + payload.Length, TagBytes), packet.AsSpan(0, HeaderBytes));
                CryptographicOperations.ZeroMemory(key);
                return packet;
            }
            catch { return null; }
        }

        /// <summary>
        /// Reverses TryEncryptDatagram. It parses the header, rejects non-positive fields, lengths
        /// above maxPayloadBytes, and any total size other than 36 + length + 16, then decrypts. A
        /// wrong key, a wrong destinationId or a changed byte makes Decrypt throw, and this returns
        /// false. The header outs may already be filled even when it returns false.
        /// </summary>
        public static bool TryDecryptDatagram(byte[] data, string masterKeyHex, int destinationId, int maxPayloadBytes,
            out string tokenHex, out int sid, out int sourceId, out int seq, out byte[] payload)
        {
            tokenHex = ""; sid = 0; sourceId = 0; seq = 0; payload = null;
            try
            {
                if (!IsEncryptedDatagram(data) || masterKeyHex.Length != MasterKeyBytes * 2 || destinationId <= 0) return false;
                int offset = 4;
                byte[] token = new byte[TokenBytes];
                Buffer.BlockCopy(data, offset, token, 0, TokenBytes); offset += TokenBytes;
                // Lowercase hex, so callers comparing tokens as strings should use lowercase as
                // well.
                tokenHex = Convert.ToHexString(token).ToLowerInvariant();
                sid = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(offset, 4)); offset += 4;
                sourceId = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(offset, 4)); offset += 4;
                seq = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(offset, 4)); offset += 4;
                int length = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(offset, 4));
                // Checking the exact total length also rejects trailing bytes; for example, length
                // 100 requires a 152-byte datagram.
                if (sid <= 0 || sourceId <= 0 || seq <= 0 || length <= 0 || length > maxPayloadBytes || HeaderBytes + length + TagBytes != data.Length) return false;
                // destinationId is the receiver's own id; it must match the id the sender used or
                // the derived key differs.
                byte[] key = DeriveDirectionKey(Convert.FromHexString(masterKeyHex), sourceId, destinationId);
                byte[] nonce = BuildNonce(sid, sourceId, seq);
                byte[] plain = new byte[length];
                using var gcm = new AesGcm(key, TagBytes);
                gcm.Decrypt(nonce, data.AsSpan(HeaderBytes, length), data.AsSpan(HeaderBytes + length, TagBytes), plain, data.AsSpan(0, HeaderBytes));
                CryptographicOperations.ZeroMemory(key);
                payload = plain; return true;
            }
            catch { payload = null; return false; }
        }

        /// <summary>
        /// HMAC-SHA256 of an ASCII label naming both ids, keyed by the master key, gives the
        /// 32-byte AES-256 key for that direction.
        /// </summary>
        private static byte[] DeriveDirectionKey(byte[] masterKey, int sourceId, int destinationId)
        {
            using var hmac = new HMACSHA256(masterKey);
            return hmac.ComputeHash(Encoding.ASCII.GetBytes($"eView-P2P-AESGCM-v1:{sourceId}->{destinationId}"));
        }

        /// <summary>
        /// The 12-byte GCM nonce is sid, sourceId and seq in big-endian order. Under one direction
        /// key, nonces stay distinct only while no (sid, seq) pair is sent twice.
        /// </summary>
        private static byte[] BuildNonce(int sid, int sourceId, int seq)
        {
            byte[] nonce = new byte[12];
            BinaryPrimitives.WriteInt32BigEndian(nonce.AsSpan(0, 4), sid);
            BinaryPrimitives.WriteInt32BigEndian(nonce.AsSpan(4, 4), sourceId);
            BinaryPrimitives.WriteInt32BigEndian(nonce.AsSpan(8, 4), seq);
            return nonce;
        }
    }
}
