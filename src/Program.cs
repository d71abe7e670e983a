/*
 * Command-line front end that parses options, selects one of three subcommands and runs it.
 * genufpk produces or echoes a 32-byte UFPK, genkey encrypts a key under a UFPK and writes a text
 * key file, and calcresponse computes a response from a key and a challenge. Main parses the
 * arguments and Run dispatches on the selected category name. Each handler reads its options,
 * loads bytes through LoadHexData or LoadFileData, calls Key, prints a summary and optionally
 * writes the result through OutputFile. Size rules throw FormatException, which Run catches and
 * reports, and the process then exits with code 1.
 */
using Elmerex.FlashProgrammer.Common;
using Elmerex.FlashProgrammer.Common.CommandLine;
using System;
using System.Collections.Generic;

namespace Elmerex.FlashProgrammer.RfpUtil
{

    /// <summary>
    /// メインクラス
    /// </summary>
    class Program
    {
        /// <summary>
        /// メインエントリ
        /// </summary>
        /// <param name="args">コマンドライン引数</param>
        static void Main(string[] args)
        {
            // The parser is built outside the try so usage can still be shown when parsing throws.
            var cmd = InitializeCommandLine();

            cmd.ShowTitle();
            Console.WriteLine("");

            try
            {
                cmd.Parse(args);
                // Help takes precedence over any subcommand and exits with code 0 without running
                // anything.
                if (cmd.SpecifiedHelpOption())
                {
                    cmd.ShowUsage();
                    Environment.ExitCode = 0;
                    return;
                }

                // Run catches its own exceptions and returns false, so the catch below handles
                // failures from parsing and from the help check.
                Environment.ExitCode = Run(cmd) ? 0 : 1;
            }
            catch (Exception)
            {
                // A parse error shows usage instead of the exception message, and the exit code is
                // set to 1.
                cmd.ShowUsage();
                Environment.ExitCode = 1;
            }
        }

        /// <summary>
        /// コマンドライン定義の初期化を行う
        /// </summary>
        /// <returns>Build済みのコマンドライン処理クラス</returns>
        internal static CommandLineParser InitializeCommandLine()
        {
            // Output and no-overwrite are read by every handler, so they are registered once on
            // the main category. Each MakeSubCategory name must match a key in Run's dispatch
            // table.
            var cmd = new CommandLineParser("");

            // コマンドライン情報登録
            cmd.Title = "Elmerex Flash Programmer Utility";
            cmd.Version = "V1.00";
            cmd.AddHelpOptions(new string[] { "?", "h", "help" });
            var main = cmd.MainCategory;
            main.Add(OptName.Output, "Output file path (default: no output)", "").Param("<file>", "");
            main.Add(OptName.NoOverwrite, "Disable file overwriting (default: overwrite)", "");
            // Options described with this text accept either hex or a path prefixed with file=,
            // and LoadHexData tells the two apart.
            const string HEX_OR_FILE = "Hexadecimal string or file path (with \"file=\" prefix)";

            var genufpk = cmd.MakeSubCategory(OptName.GenUFPK, "Generate UFPK binary file");
            genufpk.Add("ufpk", "UFPK (default: random)", "").Param("<hex>", HEX_OR_FILE).GlobalHelp();

            var genkey = cmd.MakeSubCategory(OptName.GenKey, "Generate key");
            genkey.Add("iv", "Initialization Vector (default: random)", "").Param("<hex>", HEX_OR_FILE).GlobalHelp();
            // The UFPK and W-UFPK are read as raw binary files, not as hex, and must be exactly 32
            // and 36 bytes.
            genkey.Add("ufpk", "Specify UFPK key file (*.key)", "").Param("<file>", "").Required();
            genkey.Add("wufpk", "Specify W-UFPK key file (*.enc.key)", "").Param("<file>", "").Required();
            genkey.Add("key", "Key Data", "").Param("<hex>", HEX_OR_FILE).GlobalHelp().Required();
            // Without userkey the key must be exactly 16 bytes and the key-type byte is 0. With
            // userkey the ID must convert to at most one byte.
            genkey.Add("userkey", "Generate user key (default: Generate DLM Key)", "").Param("<keyid>", "User key ID (Hexadecimal)").GlobalHelp();

            var response = cmd.MakeSubCategory(OptName.CalcResponse, "Calculate response value");
            response.Add("key", "Key Data", "").Param("<hex>", HEX_OR_FILE).GlobalHelp().Required();
            response.Add("challenge", "Challenge value", "").Param("<hex>", HEX_OR_FILE).GlobalHelp().Required();

            return cmd;
        }

        // コマンドライン情報 コマンド名等
        internal static class OptName
        {
            /// <summary>
            /// Each constant serves both as the registered subcommand name and as the dispatch key
            /// in Run, so the two always stay in step.
            /// </summary>
            internal const string GenUFPK = "genufpk";
            internal const string GenKey = "genkey";
            internal const string CalcResponse = "calcresponse";
            internal const string Output = "output";
            internal const string NoOverwrite = "nooverwrite";
        }

        /// <summary>
        /// コマンド実行
        /// </summary>
        /// <param name="cmd">コマンドライン情報保持クラス</param>
        /// <returns>成功時true</returns>
        internal static bool Run(CommandLineParser cmd)
        {
            Dictionary<string, Func<string, CommandLineParser, bool>> method = new Dictionary<string, Func<string, CommandLineParser, bool>>()
            {
                { OptName.GenUFPK, Run_genufpk },
                { OptName.GenKey, Run_genkey },
                { OptName.CalcResponse, Run_calcresponse },
            };
            try
            {
                var categoryName = cmd.SelectedCategory;
                // A category not in the table makes the lookup throw; that is reported as an error
                // and returns false.
                return method[categoryName](categoryName, cmd);
            }
            catch (Exception e)
            {
                // Only the message is printed; the stack trace is not shown.
                Console.WriteLine(@"Error: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// UFPKファイル生成処理
        /// </summary>
        /// <param name="categoryName">コマンドライン解析時のカテゴリ名</param>
        /// <param name="cmd">コマンドライン情報保持クラス</param>
        /// <returns>成功時true</returns>
        static bool Run_genufpk(string categoryName, CommandLineParser cmd)
        {
            string summary = "";
            // An empty output path means the result is only printed, because OutputFile skips
            // blank names.
            string output = cmd.ReadSingleOptionParameterOrDefault(OptName.Output, "");
            bool isOverwrite = !cmd.SpecifiedOption(OptName.NoOverwrite);

            // パラメータ取得
            byte[] ufpk = LoadHexData(cmd.ReadSingleOptionParameterOrDefault("ufpk", ""), Key.UFPKSize, true);

            // With no ufpk option, LoadHexData generates 32 random bytes, so this printout is the
            // only record of them unless an output file is given.
            summary += "UFPK: " + RfpConvert.BinaryToString(ufpk) + Environment.NewLine;
            Console.Write(summary);

            OutputFile(output, ufpk, isOverwrite);
            return true;
        }

        /// <summary>
        /// キーファイル生成処理
        /// </summary>
        /// <param name="categoryName">コマンドライン解析時のカテゴリ名</param>
        /// <param name="cmd">コマンドライン情報保持クラス</param>
        /// <returns>成功時true</returns>
        static bool Run_genkey(string categoryName, CommandLineParser cmd)
        {
            string summary = "";
            string output = cmd.ReadSingleOptionParameterOrDefault(OptName.Output, "");
            bool isOverwrite = !cmd.SpecifiedOption(OptName.NoOverwrite);

            // パラメータ取得
            string ufpkFile = cmd.ReadSingleOptionParameterOrDefault("ufpk", "");
            string wufpkFile = cmd.ReadSingleOptionParameterOrDefault("wufpk", "");
            string ivHex = cmd.ReadSingleOptionParameterOrDefault("iv", "");
            string oemKeyHex = cmd.ReadSingleOptionParameterOrDefault("key", "");
            string numId = cmd.ReadSingleOptionParameterOrDefault("userkey", "");

            // バリデーション + 値取得
            byte[] iv = LoadHexData(ivHex, Key.IVSize, true);
            byte[] ufpk = LoadFileData(ufpkFile, Key.UFPKSize);
            byte[] wufpk = LoadFileData(wufpkFile, Key.WUFPKSize);
            // Only non-emptiness is checked here; EncryptKey later rejects key lengths that are
            // not a multiple of 16.
            byte[] oemKey = LoadHexData(oemKeyHex, 0);
            byte[] id_b = RfpConvert.StringToBinary(numId);
            // The ID must convert to zero or one byte. Zero bytes selects the default key path
            // below.
            ValidateDataSize(id_b.Length <= 1);

            byte id;
            if (id_b.Length == 0)
            {
                // The default path requires a 16-byte key and writes key type 0. A user key ID
                // becomes the type byte as given, and the key then only has to satisfy
                // EncryptKey's multiple-of-16 rule.
                ValidateDataSize(oemKey.Length == Key.DLMKeySize);
                id = 0;
            }
            else
            {
                id = id_b[0];
            }

            // キーファイル生成
            byte[] encryptedKey = Key.EncryptKey(iv, ufpk, oemKey);
            // The same IV is used for encryption and stored in the file, and the plain key length
            // sets the file's size field.
            string keyFileContents = Key.CreateElmerexKey(id, oemKey.Length, wufpk, encryptedKey, iv);
            // "out" becomes "out.rkey". An empty path stays empty after ChangeExtension, so no
            // file is written.
            if (!System.IO.Path.HasExtension(output))
            {
                // 拡張子がなければ追加する
                output = System.IO.Path.ChangeExtension(output, "rkey");
            }

            summary += "IV: " + RfpConvert.BinaryToString(iv) + Environment.NewLine;
            summary += "UFPK: " + RfpConvert.BinaryToString(ufpk) + Environment.NewLine;
            summary += "W-UFPK: " + RfpConvert.BinaryToString(wufpk) + Environment.NewLine;
            summary += "Encrypted Key: " + RfpConvert.BinaryToString(encryptedKey) + Environment.NewLine;
            Console.Write(summary);

            // The text overload writes the key file contents; the other handlers use the byte
            // overload.
            OutputFile(output, keyFileContents, isOverwrite);
            return true;
        }

        /// <summary>
        /// レスポンス値計算処理
        /// </summary>
        /// <param name="categoryName">コマンドライン解析時のカテゴリ名</param>
        /// <param name="cmd">コマンドライン情報保持クラス</param>
        /// <returns>成功時true</returns>
        static bool Run_calcresponse(string categoryName, CommandLineParser cmd)
        {
            string summary = "";
            string output = cmd.ReadSingleOptionParameterOrDefault(OptName.Output, "");
            bool isOverwrite = !cmd.SpecifiedOption(OptName.NoOverwrite);

            // パラメータ取得
            string challengeHex = cmd.ReadSingleOptionParameterOrDefault("challenge", "");
            string oemKeyHex = cmd.ReadSingleOptionParameterOrDefault("key", "");

            // バリデーション + 値取得
            byte[] challenge = LoadHexData(challengeHex, Key.ChallengeSize);
            // Both values must be exactly 16 bytes, and there is no random default here.
            byte[] oemKey = LoadHexData(oemKeyHex, Key.DLMKeySize);

            // レスポンス値計算
            byte[] response = Key.ComputeResponse(oemKey, challenge);

            summary += "Challenge: " + RfpConvert.BinaryToString(challenge) + Environment.NewLine;
            summary += "Response: " + RfpConvert.BinaryToString(response) + Environment.NewLine;
            Console.Write(summary);

            // The 32-byte response is written as raw binary.
            OutputFile(output, response, isOverwrite);
            return true;
        }

        /// <summary>
        /// ファイルから値を取得する
        /// </summary>
        /// <param name="value">取得文字列(ファイルパス)</param>
        /// <param name="sizeRequired">要求サイズ(0の場合はバリデーションは行わない)</param>
        /// <returns></returns>
        private static byte[] LoadFileData(string value, int sizeRequired = 0)
        {
            // Surrounding double quotes are stripped before reading, and a missing file throws,
            // which Run reports.
            Byte[] data = System.IO.File.ReadAllBytes(value.Trim('"'));
            ValidateDataSize(data.Length != 0);
            // A required size of 0 turns off the exact-length check, but empty data is still
            // rejected.
            ValidateDataSize((sizeRequired == 0) || (data.Length == sizeRequired));
            return data;
        }

        /// <summary>
        /// hex文字列、あるいはファイルから16進数値取得
        /// </summary>
        /// <param name="value">文字列</param>
        /// <param name="sizeRequired">要求サイズ(0の場合はバリデーションは行わない)</param>
        /// <param name="genRandom">値がない場合に乱数を生成する</param>
        /// <returns>変換後データ</returns>
        private static byte[] LoadHexData(string value, int sizeRequired = 0, bool genRandom = false)
        {
            byte[] data;
            const string prefix = @"file=";

            // Random bytes are generated only for an empty value when genRandom is set. With
            // sizeRequired 0 this would produce an empty array and fail the check below.
            if ((value=="") && genRandom)
            {
                data = Key.GetRandom(sizeRequired);
            }
            else if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                // The prefix match ignores case, so "FILE=key.bin" also reads key.bin as raw bytes
                // rather than as hex.
                data = System.IO.File.ReadAllBytes(value.Substring(prefix.Length).Trim('"'));
            }
            else
            {
                // Any other value is converted as a hex string.
                data = RfpConvert.StringToBinary(value);
            }

            ValidateDataSize(data.Length != 0);
            ValidateDataSize((sizeRequired == 0) || (data.Length == sizeRequired));
            return data;
        }

        /// <summary>
        /// 出力ファイルパスを取得する
        /// </summary>
        /// <param name="filename">出力ファイル名</param>
        /// <param name="isOverwrite">上書き保存を有効とするフラグ</param>
        /// <exception cref="System.IO.IOException">すでにファイルが存在し上書き無効時に発生する</exception>
        /// <returns>出力ファイルパス</returns>
        private static string GetOutputFilePath(string filename, bool isOverwrite)
        {
            // The full path is printed before the overwrite check, so it appears even when the
            // write is refused.
            string path = System.IO.Path.GetFullPath(filename);
            Console.WriteLine("Output File: " + path);

            if (System.IO.File.Exists(path) && !isOverwrite)
            {
                // A refused overwrite throws IOException, which Run reports as an error, leading
                // to exit code 1.
                throw new System.IO.IOException("File already exists");
            }
            // The parent directory is created before the caller writes the file.
            Elmerex.FlashProgrammer.Common.FilePath.CreateFileDirectory(path);
            return path;
        }

        /// <summary>
        /// ファイル出力を行う
        /// </summary>
        /// <param name="filename">出力ファイル名</param>
        /// <param name="value">出力内容</param>
        /// <param name="isOverwrite">上書き保存を有効とするフラグ</param>
        private static void OutputFile(string filename, string value, bool isOverwrite)
        {
            // A blank or whitespace-only name skips writing without an error.
            if (!string.IsNullOrWhiteSpace(filename))
            {
                System.IO.File.WriteAllText(GetOutputFilePath(filename, isOverwrite), value);
            }
        }

        /// <summary>
        /// ファイル出力を行う
        /// </summary>
        /// <param name="filename">出力ファイル名</param>
        /// <param name="value">出力内容</param>
        /// <param name="isOverwrite">上書き保存を有効とするフラグ</param>
        private static void OutputFile(string filename, byte[] value, bool isOverwrite)
        {
            if (!string.IsNullOrWhiteSpace(filename))
            {
                System.IO.File.WriteAllBytes(GetOutputFilePath(filename, isOverwrite), value);
            }
        }

        /// <summary>
        /// 引数チェックを行う
        /// </summary>
        /// <param name="cond">バリデーション式</param>
        /// <exception cref="FormatException">false時に発生する</exception>
        static void ValidateDataSize(bool cond)
        {
            // Every size rule in this class goes through here, so all such failures share the same
            // message.
            if (!cond)
            {
                throw new FormatException("Invalid data size");
            }
        }
    }
}
