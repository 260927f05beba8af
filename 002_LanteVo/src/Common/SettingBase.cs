using System.IO;

namespace LanteVo.Common
{
    /// <summary>
    /// 設定クラスのスーパークラス
    /// </summary>
    internal abstract class SettingBase
    {
        /// <summary> 拡張子 </summary>
        protected abstract string Extension { get; }

        /// <summary> ファイル名 </summary>
        protected abstract string FileName { get; }

        /// <summary> ファイルパス </summary>
        protected abstract string FileDir { get; }

        /// <summary>
        /// 設定ファイルを読み込むメソッドを実装する
        /// </summary>
        public abstract void Load();

        /// <summary>
        /// 設定クラスのコンストラクタメソッドを実装する
        /// </summary>
        public abstract void Setup();

        /// <summary>
        /// ログスタートメソッドを実装する
        /// </summary>
        public abstract void StartLog();

        /// <summary>
        /// 設定クラスのコンストラクタ<para />
        /// サブクラスはスーパークラスのコンストラクタを基底クラスのコンストラクタを自動的に呼び出す
        /// </summary>
        public SettingBase()
        {
            // Placeholder text until a subclass sets Version, so an unset version shows up in the
            // logs together with the concrete type name.
            this.Version = "Is not set " + GetType().Name + " version.";
        }

        /// <summary> 設定クラスのバージョン情報を格納したプロパティ </summary>
        public string Version { get; protected set; }

        /// <summary>
        /// 設定ファイルのフルパスを取得するプロパティ
        /// </summary>
        protected string FilePath
        {
            get
            {
                // ChangeExtension replaces any extension already on FileName; for example,
                // FileName "jig.txt" with Extension ".xml" gives FileDir\jig.xml.
                return Path.Combine(this.FileDir, Path.ChangeExtension(this.FileName, this.Extension));
            }
        }
    }
}
