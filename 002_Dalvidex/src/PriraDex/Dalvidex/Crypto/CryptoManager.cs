using System;
using System.Security.Cryptography;
using System.Text;

namespace PriraDex.Dalvidex.Crypto
{
    /// <summary>
    /// Encrypts the blocks the JSON connection and the connection broker exchange: AES-GCM with
    /// the session key given (16, 24 or 32 bytes). A block is the 12-byte nonce, the cipher text
    /// and the 16-byte tag; Encrypt gives it in base64. Decrypting with another key, or a block
    /// that was altered, throws a CryptographicException.
    /// </summary>
    public static class CryptoManager
    {
        private const int NONCE_SIZE = 12;
        private const int TAG_SIZE = 16;

        /// <summary>
        /// The UTF-8 bytes of Text, encrypted with Key, in base64.
        /// </summary>
        public static string Encrypt(string Text, byte[] Key)
        {
            byte[] plain = Encoding.UTF8.GetBytes(Text);
            byte[] block = new byte[NONCE_SIZE + plain.Length + TAG_SIZE];
            Span<byte> nonce = block.AsSpan(0, NONCE_SIZE);
            RandomNumberGenerator.Fill(nonce);
            using (AesGcm aes = new AesGcm(Key, TAG_SIZE))
                aes.Encrypt(nonce, plain, block.AsSpan(NONCE_SIZE, plain.Length), block.AsSpan(NONCE_SIZE + plain.Length, TAG_SIZE));
            return Convert.ToBase64String(block);
        }

        /// <summary>
        /// Decrypts a block given in base64.
        /// </summary>
        public static string Decrypt(string Block, byte[] Key, Encoding TextEncoding = null)
        {
            return Decrypt(Convert.FromBase64String(Block), Key, TextEncoding);
        }

        /// <summary>
        /// Decrypts a block and decodes the text with TextEncoding (UTF-8 when null).
        /// </summary>
        public static string Decrypt(byte[] Block, byte[] Key, Encoding TextEncoding = null)
        {
            if (Block.Length < NONCE_SIZE + TAG_SIZE)
                throw new CryptographicException("Encrypted block is too short.");

            int nLength = Block.Length - NONCE_SIZE - TAG_SIZE;
            byte[] plain = new byte[nLength];
            using (AesGcm aes = new AesGcm(Key, TAG_SIZE))
                aes.Decrypt(Block.AsSpan(0, NONCE_SIZE), Block.AsSpan(NONCE_SIZE, nLength), Block.AsSpan(NONCE_SIZE + nLength, TAG_SIZE), plain);
            return (TextEncoding ?? Encoding.UTF8).GetString(plain);
        }
    }
}
