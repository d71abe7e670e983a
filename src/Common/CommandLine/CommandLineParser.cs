/*
 * Parses command-line arguments against a main category of options shared by every command, plus
 * registered subcategories, of which at most one is selected as the command. Callers first
 * register categories, options and help names, then call Parse. Parse resets and refills the
 * per-run state (given options, selected command, help flag) that SpecifiedOption,
 * ReadSingleOptionParameterOrDefault, SpecifiedHelpOption and SelectedCategory read afterwards.
 * Parse reports every problem by throwing ArgumentException. ShowUsage prints only the registered
 * definitions and ignores the last parse.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elmerex.FlashProgrammer.Common.CommandLine
{
    /// <summary>
    /// コマンドライン解析クラス
    /// </summary>
    public class CommandLineParser
    {
        /// <summary>
        /// タイトル
        /// </summary>
        public string Title { get; set; } = "";
        /// <summary>
        /// バージョン
        /// </summary>
        public string Version { get; set; } = "";
        /// <summary>
        /// 全コマンド共通のオプションを持つメインカテゴリ
        /// </summary>
        public CommandLineCategory MainCategory { get; }

        /// <summary>
        /// サブカテゴリ(コマンド)一覧
        /// </summary>
        private readonly List<CommandLineCategory> subCategories = new List<CommandLineCategory>();
        /// <summary>
        /// ヘルプ表示オプション名一覧
        /// </summary>
        private readonly List<string> helpOptions = new List<string>();
        /// <summary>
        /// 指定されたオプションとそのパラメータ
        /// </summary>
        private readonly Dictionary<string, List<string>> specified = new Dictionary<string, List<string>>();
        /// <summary>
        /// 選択されたサブカテゴリ(未選択時はnull)
        /// </summary>
        private CommandLineCategory selected;
        /// <summary>
        /// ヘルプ表示オプションが指定されたフラグ
        /// </summary>
        private bool isHelpSpecified;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="name">メインカテゴリ名</param>
        public CommandLineParser(string name)
        {
            // The main category has an empty description, and its name is what SelectedCategory
            // returns when no command was given.
            MainCategory = new CommandLineCategory(name, "");
        }

        /// <summary>
        /// 選択されたカテゴリ名(コマンド未指定時はメインカテゴリ名)
        /// </summary>
        public string SelectedCategory
        {
            // For example, after parsing "-x -o v" where x is a subcategory, this returns "x";
            // with no command argument it returns the main category name.
            get { return (selected ?? MainCategory).Name; }
        }

        /// <summary>
        /// ヘルプ表示オプションを登録する
        /// </summary>
        /// <param name="names">オプション名一覧</param>
        public void AddHelpOptions(string[] names)
        {
            // Names are stored without the leading "-". Parse checks them before any option
            // lookup, so a help name shadows an option of the same name.
            helpOptions.AddRange(names);
        }

        /// <summary>
        /// サブカテゴリ(コマンド)を作成する
        /// </summary>
        /// <param name="name">コマンド名</param>
        /// <param name="description">説明</param>
        /// <returns>作成したカテゴリ</returns>
        public CommandLineCategory MakeSubCategory(string name, string description)
        {
            var category = new CommandLineCategory(name, description);
            // Registration order is the order ShowUsage lists commands in, and if two
            // subcategories share a name, Parse selects the first one registered.
            subCategories.Add(category);
            return category;
        }

        /// <summary>
        /// コマンドライン引数を解析する
        /// </summary>
        /// <param name="args">コマンドライン引数</param>
        /// <exception cref="ArgumentException">解析できない引数がある場合に発生する</exception>
        public void Parse(string[] args)
        {
            // Reset here so that a parser reused for several Parse calls does not carry options or
            // the help flag over from an earlier call.
            specified.Clear();
            isHelpSpecified = false;

            // コマンドはオプションの前後どちらにも指定できるため先に確定する
            var commands = args.Where(a => subCategories.Any(c => a == "-" + c.Name)).ToList();
            // This counts arguments, not distinct commands, so "-x -x" also throws, and a
            // parameter value spelled like a command is counted as one.
            if (commands.Count > 1)
            {
                throw new ArgumentException("Only one command can be specified");
            }
            // Stays null when no argument names a subcategory.
            selected = subCategories.FirstOrDefault(c => commands.Contains("-" + c.Name));

            for (int i = 0; i < args.Length; ++i)
            {
                // Parameter values are skipped by the index advance below, so any argument
                // reaching this check must be an option, a command or a help name; a stray value
                // throws here.
                if (!args[i].StartsWith("-"))
                {
                    throw new ArgumentException("Unexpected argument: " + args[i]);
                }
                string name = args[i].Substring(1);
                // Help names take no parameters and are not recorded in specified.
                if (helpOptions.Contains(name))
                {
                    isHelpSpecified = true;
                    continue;
                }
                // The command argument was already resolved above, so it is skipped wherever it
                // sits among the options.
                if ((selected != null) && (name == selected.Name))
                {
                    continue;
                }

                // Main options are searched first, so they shadow a same-named option of the
                // command. Find matches either name or alias.
                var option = MainCategory.Find(name) ?? selected?.Find(name);
                if (option == null)
                {
                    // This only picks a clearer message when the option exists under some other
                    // command.
                    bool isOtherCommand = subCategories.Any(c => c.Find(name) != null);
                    throw new ArgumentException((isOtherCommand ? "Option not available for this command: " : "Unknown option: ") + args[i]);
                }
                // Keys are the canonical Name, so giving an option once by name and once by alias
                // also counts as twice.
                if (specified.ContainsKey(option.Name))
                {
                    throw new ArgumentException("Option specified twice: " + args[i]);
                }
                // Example: at i=3 an option with one parameter needs args[4], so with 4 arguments
                // 3+1>=4 throws. Values are not checked for a leading "-", so a following option
                // is taken as the value.
                if (i + option.Params.Count >= args.Length)
                {
                    throw new ArgumentException("Missing parameter: " + args[i]);
                }
                // Exactly Params.Count values are stored; an option without parameters gets an
                // empty list.
                specified[option.Name] = args.Skip(i + 1).Take(option.Params.Count).ToList();
                i += option.Params.Count;
            }

            // ヘルプ表示時は必須オプションを要求しない
            var categories = (selected == null) ? new[] { MainCategory } : new[] { MainCategory, selected };
            // Only the first missing option is reported, checking main options before the
            // command's options.
            var missing = categories.SelectMany(c => c.Options).FirstOrDefault(o => o.IsRequired && !specified.ContainsKey(o.Name));
            // Help only waives required options; errors thrown earlier in the loop still stop the
            // parse.
            if (!isHelpSpecified && (missing != null))
            {
                throw new ArgumentException("Required option missing: -" + missing.Name);
            }
        }

        /// <summary>
        /// ヘルプ表示オプションが指定されたか判定する
        /// </summary>
        /// <returns>指定時true</returns>
        public bool SpecifiedHelpOption()
        {
            return isHelpSpecified;
        }

        /// <summary>
        /// オプションが指定されたか判定する
        /// </summary>
        /// <param name="name">オプション名</param>
        /// <returns>指定時true</returns>
        public bool SpecifiedOption(string name)
        {
            return specified.ContainsKey(name);
        }

        /// <summary>
        /// オプションの1つ目のパラメータを取得する
        /// </summary>
        /// <param name="name">オプション名</param>
        /// <param name="defaultValue">オプション未指定時の値</param>
        /// <returns>パラメータ値</returns>
        public string ReadSingleOptionParameterOrDefault(string name, string defaultValue)
        {
            // An option that was given but takes no parameters also falls back to defaultValue.
            if (specified.TryGetValue(name, out var values) && (values.Count > 0))
            {
                return values[0];
            }
            return defaultValue;
        }

        /// <summary>
        /// タイトルを表示する
        /// </summary>
        public void ShowTitle()
        {
            Console.WriteLine(Title + " " + Version);
        }

        /// <summary>
        /// 使用方法を表示する
        /// </summary>
        public void ShowUsage()
        {
            Console.WriteLine("Usage: " + AppDomain.CurrentDomain.FriendlyName + " -<command> [<options>]");
            Console.WriteLine("Help: " + string.Join(" | ", helpOptions.Select(h => "-" + h)));
            Console.WriteLine("");
            Console.WriteLine("Options:");
            ShowOptions(MainCategory, "  ");
            Console.WriteLine("");
            Console.WriteLine("Commands:");
            foreach (var category in subCategories)
            {
                // {0,-26} pads to 26 columns; a longer name is not cut, and its description simply
                // starts further right.
                Console.WriteLine(string.Format("{0,-26}{1}", "  -" + category.Name, category.Description));
                ShowOptions(category, "    ");
            }

            // パラメータ説明(重複は1回のみ)
            Console.WriteLine("");
            // Only parameters of options flagged GlobalHelp are gathered. GroupBy keeps the order
            // in which keys first appear, main category first, so a shared parameter name prints
            // once with its first description.
            var globalHelps = MainCategory.Options.Concat(subCategories.SelectMany(c => c.Options))
                .Where(o => o.IsGlobalHelp).SelectMany(o => o.Params).GroupBy(p => p.Key);
            foreach (var param in globalHelps)
            {
                Console.WriteLine(param.Key + ": " + param.First().Value);
            }
        }

        /// <summary>
        /// カテゴリのオプション一覧を表示する
        /// </summary>
        /// <param name="category">カテゴリ</param>
        /// <param name="indent">字下げ</param>
        private static void ShowOptions(CommandLineCategory category, string indent)
        {
            foreach (var option in category.Options)
            {
                // An option o with parameters a and b prints as "-o a b".
                string usage = string.Join(" ", new[] { "-" + option.Name }.Concat(option.Params.Select(p => p.Key)));
                string description = option.Description + (option.IsRequired ? " (required)" : "");
                Console.WriteLine(string.Format("{0,-26}{1}", indent + usage, description));
            }
        }
    }
}
