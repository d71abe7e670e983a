/*
 * Provides a string extension that cuts a string into consecutive pieces of at most a given
 * length; the key file writer uses it to wrap Base64 text into 64-character lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elmerex.FlashProgrammer.RfpUtil
{
    /// <summary>
    /// rfp-utilパッケージ固有の拡張メソッド集
    /// </summary>
    public static class Extentions
    {
        /// <summary>
        /// 指定した文字数で文字列を分割する
        /// </summary>
        /// <param name="value">分割する文字列</param>
        /// <param name="count">文字数</param>
        /// <returns>文字数で分割した文字列の配列</returns>
        public static string[] SplitByCount(this string value, int count)
        {
            int i = 0;
            int remains = value.Length;
            List<string> results = new List<string>();

            while (remains > 0)
            {
                // The last piece takes whatever remains, so "abcdefg" with count 3 gives "abc",
                // "def", "g", and an empty string gives an empty array.
                int _count = Math.Min(remains, count);
                results.Add(value.Substring(i, _count));
                remains -= _count;
                i += _count;
            }
            return results.ToArray();
        }
    }
}
