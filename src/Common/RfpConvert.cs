using System;

namespace Elmerex.FlashProgrammer.Common
{
    /// <summary>
    /// バイナリと16進数文字列の変換ユーティリティクラス
    /// </summary>
    public static class RfpConvert
    {
        /// <summary>
        /// バイナリを区切りなしの大文字16進数文字列に変換する
        /// </summary>
        /// <param name="value">変換対象データ</param>
        /// <returns>16進数文字列</returns>
        public static string BinaryToString(byte[] value)
        {
            return Convert.ToHexString(value);
        }

        /// <summary>
        /// 16進数文字列をバイナリに変換する
        /// </summary>
        /// <param name="value">16進数文字列</param>
        /// <exception cref="FormatException">奇数長、あるいは16進数以外の文字を含む場合に発生する</exception>
        /// <returns>変換後データ</returns>
        public static byte[] StringToBinary(string value)
        {
            return Convert.FromHexString(value);
        }
    }
}
