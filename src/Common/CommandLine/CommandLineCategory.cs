using System.Collections.Generic;
using System.Linq;

namespace Elmerex.FlashProgrammer.Common.CommandLine
{
    /// <summary>
    /// コマンドラインカテゴリ(コマンド)定義クラス
    /// </summary>
    public class CommandLineCategory
    {
        /// <summary>
        /// カテゴリ名
        /// </summary>
        public string Name { get; }
        /// <summary>
        /// 説明
        /// </summary>
        public string Description { get; }
        /// <summary>
        /// オプション定義
        /// </summary>
        public List<CommandLineOption> Options { get; } = new List<CommandLineOption>();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="name">カテゴリ名</param>
        /// <param name="description">説明</param>
        public CommandLineCategory(string name, string description)
        {
            Name = name;
            Description = description;
        }

        /// <summary>
        /// オプションを追加する
        /// </summary>
        /// <param name="name">オプション名</param>
        /// <param name="description">説明</param>
        /// <param name="alias">別名(""の場合はなし)</param>
        /// <returns>追加したオプション</returns>
        public CommandLineOption Add(string name, string description, string alias)
        {
            var option = new CommandLineOption(name, description, alias);
            Options.Add(option);
            return option;
        }

        /// <summary>
        /// 名前か別名でオプションを検索する
        /// </summary>
        /// <param name="name">オプション名</param>
        /// <returns>見つかったオプション、なければnull</returns>
        public CommandLineOption Find(string name)
        {
            return Options.FirstOrDefault(o => o.Matches(name));
        }
    }
}
