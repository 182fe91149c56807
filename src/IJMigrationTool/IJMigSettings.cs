/*
 * IJMigSettings holds the options the form copies into and out of migrationImp's settings.
 * checkSup, ijcadDir and cuixMerge default to true, and the other flags to false.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Microsoft.Win32;
using RegistryXML;
using Path = System.IO.Path;

namespace IJMigrationTool
{
    public class IJMigSettings
    {
        public bool showOptions { get; set; } // 外部ツール用のオプションを示すかどうか
        public bool makeBak { get; set; } // ファイルをバックアップするかどうか
        public bool checkSup { get; set; } = true; // サポートファイル検索パスを全ユーザで確認するかどうか
        public bool modeBackup { get; set; } // 設定のバックアップ・リストアを実行しているか
        public bool ijcadDir { get; set; } = true; // ファイルの出力先（互換パス or ijcad/icad）
        public bool cuixMerge { get; set; } = true; // CUIファイルをメニューグループ単位のマージで出力するかどうか
        public bool keepWorkspace { get; set; } // KEEP_WORKSPACE変数を持つ場合は保持し、値が1の場合はインポートしない
        /// <summary>
        /// The three lists start empty rather than null, so code can add to them or loop over them
        /// without checks.
        /// </summary>
        public List<string> addList { get; set; } = new List<string>(); // インポート if修飾子付き変数のif条件に追加するセット
        public List<string> removeList { get; set; } = new List<string>(); // インポート if修飾子付き変数のif条件から削除するセット
        public List<string> removeBinValue { get; set; } = new List<string>(); // CUIファイル処理 バイナリ値を空白に置換するセット
    }
}
