/*
 * Holds the size constants and crypto helpers that turn a UFPK, an IV and a plain key into an
 * encrypted key block, then package it with a W-UFPK into a Base64 text key file framed by header
 * and footer lines and ending in a CRC32. EncryptKey produces the encrypted block, and
 * CreateElmerexKey embeds that block together with the same IV. ComputeResponse is independent of
 * the others: it derives a 32-byte HMAC-SHA256 value from a key and a challenge. GetRandom
 * supplies the random bytes used when the caller leaves out the IV or the UFPK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Elmerex.FlashProgrammer.RfpUtil
{
    /// <summary>
    /// 鍵データ生成・暗号処理ユーティリティクラス
    /// </summary>
    public static class Key
    {
        /// <summary>
        /// キーファイル文字列の先頭フレーズ
        /// </summary>
        public static readonly string HeaderString = "-----BEGIN ELMEREX KEY-----";
        /// <summary>
        /// キーファイル文字列の末尾フレーズ
        /// </summary>
        public static readonly string FooterString = "-----END ELMEREX KEY-----";

        /// <summary>
        /// UFPKのバイナリサイズ
        /// </summary>
        public static readonly int UFPKSize = 32;
        /// <summary>
        /// W-UFPKのバイナリサイズ
        /// </summary>
        public static readonly int WUFPKSize = 36;
        /// <summary>
        /// IVのバイナリサイズ
        /// </summary>
        public static readonly int IVSize = 16;
        /// <summary>
        /// DLM Keyのバイナリサイズ
        /// </summary>
        public static readonly int DLMKeySize = 16;
        /// <summary>
        /// Challengeのバイナリサイズ
        /// </summary>
        public static readonly int ChallengeSize = 16;
        /// <summary>
        /// レスポンス値のバイナリサイズ
        /// </summary>
        public static readonly int ResponseSize = 32;

        /// <summary>
        /// UFPKの暗号処理用部分のバイト数
        /// </summary>
        private static readonly int UFPK_KeySize = 16;
        /// <summary>
        /// レスポンス値計算処理用鍵要素のバイト数
        /// </summary>
        private static readonly int MACKeySize = 16;

        /// <summary>
        /// 2つのバイナリデータのXORを計算する
        /// </summary>
        /// <param name="value1">1つ目データ</param>
        /// <param name="value2">2つ目データ</param>
        /// <returns>XOR計算結果</returns>
        private static byte[] XOR(byte[] value1, byte[] value2)
        {
            // Only the shorter length is combined and extra bytes of the longer input are dropped,
            // so two 16-byte blocks always give a 16-byte result.
            int count = Math.Min(value1.Length, value2.Length);
            byte[] result = new byte[count];
            for (int i = 0; i < count; ++i)
            {
                result[i] = (byte)(value1[i] ^ value2[i]);
            }
            return result;
        }

        /// <summary>
        /// レスポンス値計算処理を実行する
        /// </summary>
        /// <param name="key">16 bytes key</param>
        /// <param name="challenge">16 bytes serial number</param>
        /// <returns></returns>
        public static byte[] ComputeResponse(byte[] key, byte[] challenge)
        {
            // This fixed 32-byte pattern is appended after the challenge to form the HMAC message,
            // so changing any of its bytes changes every response.
            byte[] pattern =
            {
                0x9E, 0x56, 0xDC, 0x41, 0xCF, 0x0C, 0x96, 0x48,
                0x1B, 0x81, 0x11, 0x41, 0xF8, 0xF9, 0xBA, 0x1E,
                0x4D, 0xD7, 0x77, 0x46, 0x6D, 0x40, 0x35, 0x93,
                0x17, 0xF4, 0x6D, 0x64, 0xFE, 0x64, 0xFD, 0xF6,
            };

            // HMAC-SHA256 accepts a key of any length and always yields 32 bytes, which matches
            // ResponseSize.
            HMACSHA256 hmac256 = new HMACSHA256(key);
            // The message is the challenge followed by the pattern; a 16-byte challenge gives a
            // 48-byte message.
            byte[] encBuffer = challenge.Concat(pattern).ToArray();
            byte[] hash = hmac256.ComputeHash(encBuffer);
            return hash;
        }

        /// <summary>
        /// 128bit AES暗号化を実行する。パディング方式はNoneを設定する。
        /// </summary>
        /// <param name="key">暗号化鍵</param>
        /// <param name="inputBuffer">入力データ</param>
        /// <returns>暗号化済みデータ</returns>
        private static byte[] AES_128_ENCRYPT(byte[] key, byte[] inputBuffer)
        {
            using SymmetricAlgorithm enc = new AesManaged() { Mode = CipherMode.ECB, KeySize = 128, BlockSize = 128, Padding = PaddingMode.None, Key = key };

            using ICryptoTransform transform = enc.CreateEncryptor();
            // With ECB and no padding, each 16-byte block is encrypted on its own, so the input
            // must be a whole number of blocks or the transform throws; the key must be 16 bytes
            // for AES-128.
            return transform.TransformFinalBlock(inputBuffer, 0, inputBuffer.Length);
        }

        /// <summary>
        /// オリジナルキーをUFPK+IVで暗号化する
        /// </summary>
        /// <param name="iv">IV</param>
        /// <param name="ufpk">UFPK</param>
        /// <param name="oemKey">オリジナルキー</param>
        /// <returns>暗号化キー</returns>
        public static byte[] EncryptKey(byte[] iv, byte[] ufpk, byte[] oemKey)
        {
            // One AES block is 16 bytes. An empty key passes the multiple-of-16 check, skips the
            // loop and yields only the trailing block.
            int blockSize = 128 / 8;
            int oemKeySize = oemKey.Length;

            // Validation
            if (oemKeySize % blockSize != 0)
            {
                throw new FormatException("Invalid key size");
            }
            if (iv.Length != IVSize)
            {
                throw new FormatException("Invalid IV size");
            }
            if (ufpk.Length != UFPKSize)
            {
                throw new FormatException("Invalid ufpk size");
            }

            // Preparation
            byte[] ufpk_key = ufpk.Take(UFPK_KeySize).ToArray();
            // The first 16 UFPK bytes are the encryption key and the last 16 are the key for the
            // running check value, so a 32-byte UFPK splits into two equal halves.
            byte[] ufpk_acc = ufpk.Skip(UFPK_KeySize).ToArray();
            List<byte> result = new List<byte>();
            // prevDec chains the plain blocks CBC-MAC style under the second UFPK half, starting
            // from this zero block.
            byte[] prevDec = Enumerable.Repeat((byte)0, blockSize).ToArray(); // ゼロブロック

            // Encrypt oem key starting at iv
            for (int pos = 0; pos < oemKeySize / blockSize; ++pos)
            {
                // 1ブロック取得
                byte[] oemBlock = oemKey.Skip(blockSize * pos).Take(blockSize).ToArray();

                // オリジナルキーのブロック暗号に逆算処理
                prevDec = AES_128_ENCRYPT(ufpk_acc, XOR(oemBlock, prevDec));

                // 暗号処理 iv
                byte[] encrypted = AES_128_ENCRYPT(ufpk_key, XOR(oemBlock, iv));
                // Feeding each ciphertext back as the next IV makes the main output CBC mode under
                // the first UFPK half. Only the local reference is replaced, so the caller's IV
                // array is left unchanged.
                iv = encrypted;

                // append
                result.AddRange(encrypted);
            }

            // 逆算処理を付与
            result.AddRange(AES_128_ENCRYPT(ufpk_key, XOR(prevDec, iv)));

            // The output is the key length plus 16 bytes. For a 16-byte key it is one ciphertext
            // block plus a trailing block that encrypts the chain value XORed with that last
            // ciphertext, as one more CBC step.
            return result.ToArray();
        }

        /// <summary>
        /// UInt32値をビッグエンディアンのバイナリ値に変換する
        /// </summary>
        /// <param name="value">変換対象値</param>
        /// <returns>変換後データ</returns>
        private static byte[] UIntToBytes(uint value)
        {
            // Most significant byte first: 1 becomes 00 00 00 01 and 0x12345678 becomes 12 34 56
            // 78. Each byte cast keeps only the low 8 bits of its shift.
            byte[] result = new byte[]
            {
                (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)(value >> 0),
            };
            return result;
        }

        /// <summary>
        /// Elmerex Flash Programmer互換のキーファイルを生成する
        /// </summary>
        /// <param name="keyType">キー種別</param>
        /// <param name="KeySize">アプリ暗号鍵長</param>
        /// <param name="wufpk">W-UFPK</param>
        /// <param name="encryptedKey">暗号化済みデータ</param>
        /// <param name="iv">IV</param>
        /// <returns>Elmerex Flash Programmer互換のキーファイル文字列</returns>
        public static string CreateElmerexKey(byte keyType, int KeySize, byte[] wufpk, byte[] encryptedKey, byte[] iv)
        {
            // Layout: a 4-byte ASCII tag, a 4-byte big-endian flag fixed at 1, 7 zero bytes, 1
            // key-type byte, a 4-byte big-endian data size, then the W-UFPK, the IV, the encrypted
            // key, and finally a 4-byte CRC32 over all preceding bytes.
            List<byte> key = new List<byte>();
            // Header
            key.AddRange(Encoding.ASCII.GetBytes("REK1"));  // file header
            key.AddRange(UIntToBytes(1));                   // 一式所有の存在フラグ(すでにこの時点で一式を保持しているのでON固定)
            key.AddRange(new byte[7]);                      // RFU1
            key.Add(keyType);                               // 鍵種別フラグ
            // The size is the plain key length plus 16, which equals EncryptKey's output length
            // for that key; a 16-byte key gives 32.
            key.AddRange(UIntToBytes((uint)(KeySize + MACKeySize)));     // 暗号化データサイズ

            // Body
            key.AddRange(wufpk);        //W-UFPK
            key.AddRange(iv);           //IV
            key.AddRange(encryptedKey); // 暗号化済みデータ

            // CRC32
            uint crc32 = Elmerex.FlashProgrammer.Common.CheckSum.CalcCRC32(key);
            // The CRC covers every byte appended so far and is written big-endian, so it has to be
            // appended after the body.
            key.AddRange(UIntToBytes(crc32));

            // エンコード
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(HeaderString);
            // For a 16-byte key the binary is 4+4+7+1+4+36+16+32+4 = 108 bytes. That encodes to
            // 144 Base64 characters, which split into lines of 64, 64 and 16.
            foreach (var line in Convert.ToBase64String(key.ToArray()).SplitByCount(64))
            {
                builder.AppendLine(line);
            }
            builder.AppendLine(FooterString);

            // AppendLine ends every line, the footer included, with the platform newline.
            return builder.ToString();
        }

        /// <summary>
        /// 指定したバイト数の乱数を取得する
        /// </summary>
        /// <param name="size">バイト数</param>
        /// <returns>乱数バイナリ</returns>
        public static byte[] GetRandom(int size)
        {
            byte[] binary = new byte[size];
            using (var genrator = RandomNumberGenerator.Create())
            {
                // The bytes come from the cryptographic generator. A size of zero returns an empty
                // array.
                genrator.GetBytes(binary);
            }
            return binary;
        }
    }
}
