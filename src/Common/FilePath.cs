/*
 * Makes sure the folder for a file path exists, creating any missing parent folders along the way.
 */
using System.IO;

namespace Elmerex.FlashProgrammer.Common
{
    /// <summary>
    /// ファイルパス操作ユーティリティクラス
    /// </summary>
    public static class FilePath
    {
        /// <summary>
        /// ファイルを格納するフォルダがなければ作成する
        /// </summary>
        /// <param name="path">ファイルパス</param>
        public static void CreateFileDirectory(string path)
        {
            // Existing folders are left as they are, so calling this again is harmless.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
        }
    }
}
