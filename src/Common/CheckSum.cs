using System.Collections.Generic;
using System.IO.Hashing;

namespace Elmerex.FlashProgrammer.Common
{
    /// <summary>
    /// チェックサム計算ユーティリティクラス
    /// </summary>
    public static class CheckSum
    {
        /// <summary>
        /// CRC-32を計算する
        /// </summary>
        /// <param name="data">計算対象データ</param>
        /// <returns>CRC-32値</returns>
        public static uint CalcCRC32(List<byte> data)
        {
            return Crc32.HashToUInt32(data.ToArray());
        }
    }
}
