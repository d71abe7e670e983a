using System.Collections.Generic;

namespace Elmerex.FlashProgrammer.Common.CommandLine
{
    /// <summary>
    /// コマンドラインオプション定義クラス
    /// </summary>
    public class CommandLineOption
    {
        /// <summary>
        /// オプション名
        /// </summary>
        public string Name { get; }
        /// <summary>
        /// 説明
        /// </summary>
        public string Description { get; }
        /// <summary>
        /// 別名(""の場合はなし)
        /// </summary>
        public string Alias { get; }
        /// <summary>
        /// パラメータ定義(名前, 説明)
        /// </summary>
        public List<KeyValuePair<string, string>> Params { get; } = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// パラメータ説明を使用方法の末尾に表示するフラグ
        /// </summary>
        public bool IsGlobalHelp { get; private set; }
        /// <summary>
        /// 必須オプションのフラグ
        /// </summary>
        public bool IsRequired { get; private set; }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="name">オプション名</param>
        /// <param name="description">説明</param>
        /// <param name="alias">別名</param>
        public CommandLineOption(string name, string description, string alias)
        {
            Name = name;
            Description = description;
            Alias = alias;
        }

        /// <summary>
        /// オプションの名前か別名に一致するか判定する
        /// </summary>
        /// <param name="name">オプション名</param>
        /// <returns>一致時true</returns>
        public bool Matches(string name)
        {
            return (name == Name) || ((Alias != "") && (name == Alias));
        }

        /// <summary>
        /// パラメータを追加する
        /// </summary>
        /// <param name="name">パラメータ名</param>
        /// <param name="description">説明</param>
        /// <returns>このオプション</returns>
        public CommandLineOption Param(string name, string description)
        {
            Params.Add(new KeyValuePair<string, string>(name, description));
            return this;
        }

        /// <summary>
        /// パラメータ説明を使用方法の末尾に表示する
        /// </summary>
        /// <returns>このオプション</returns>
        public CommandLineOption GlobalHelp()
        {
            IsGlobalHelp = true;
            return this;
        }

        /// <summary>
        /// 必須オプションとする
        /// </summary>
        /// <returns>このオプション</returns>
        public CommandLineOption Required()
        {
            IsRequired = true;
            return this;
        }
    }
}
