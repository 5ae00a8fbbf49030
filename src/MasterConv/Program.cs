/*
 * Converts master-data definition files given on the command line, running a Converter on each
 * matching file. Main reads defaults from App.config, locates the Dropbox folder through
 * GetDropboxFolder, and walks the arguments in order. Option arguments only change the settings
 * used by definition files that come after them. Placeholders in each file argument are replaced,
 * then the result is searched recursively, and every match gets its own Converter. The error
 * counts from all the Converters are summed.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using System.Configuration;

namespace MasterConv
{
    class Program
    {
        /// <summary>
        /// dropbox情報格納クラス
        /// </summary>
        public class DropboxInfo
        {
            /// <summary>
            /// Newtonsoft maps the JSON keys of Dropbox's info.json onto these public fields by
            /// name. Only path is read afterwards.
            /// </summary>
            public class Kind
            {
                public string path = string.Empty;
                public string subscription_type = string.Empty;
                public long host;
                public bool is_team = false;
            }

            public Kind personal;
            public Kind business;
        }

        /// <summary>
        /// Returns 1 only when no Dropbox path is found. It returns 0 for help and after
        /// conversion, whatever the error total is.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("マスターデータをコンバートします。\n");

                Console.WriteLine("MasterConv [-dcd] [-v[バージョン]] [-client フォルダ名] 定義ファイル名\n");

                Console.WriteLine("-v[バージョン]     マスターデータバージョン指定。例 -v1.0.1");
                Console.WriteLine("-dcd               定義ファイルをカレントフォルダーに設定する");
                Console.WriteLine("-client フォルダ名 MTC-Clientのパスを指定する(gitクローン先)");
                return 0;
            }

            // MTC-ClientのフォルダをApp.configから取得する
            string mtcClientFolder = ConfigurationManager.AppSettings["Mtc-Client"];

            // DropBoxのパスを取得する
            string dropBoxFolder = GetDropboxFolder();
            if (string.IsNullOrEmpty(dropBoxFolder))
            {
                Console.WriteLine("DropBoxのパスが見つかりません。");
                return 1;
            }
            // Placeholders that use ${MTC-Developer} resolve to this subfolder, not to the Dropbox
            // root.
            dropBoxFolder = Path.Combine(dropBoxFolder, "MTC-Developer");
            if (string.IsNullOrEmpty(dropBoxFolder))
            {
                dropBoxFolder = ".\\";
            }

            int allErrorCnt = 0;
            bool defineChangeDirectoryFlag = false;
            bool clientFlag = false;
            // This App.config value is the default version. A later -v argument overrides it.
            string version = ConfigurationManager.AppSettings["Mtc-Version"];
            foreach (string filename in args)
            {
                if (filename == "-dcd")
                {
                    defineChangeDirectoryFlag = true;
                    continue;
                }
                else if (filename == "-client")
                {
                    clientFlag = true;
                    continue;
                }
                else if (filename.IndexOf("-v") == 0)
                {
                    version = filename.Substring(2).Trim();
                }
                else if(clientFlag == true)
                {
                    mtcClientFolder = filename;
                    clientFlag = false;
                    continue;
                }
                else
                {
                    if(string.IsNullOrEmpty(mtcClientFolder))
                    {
                        Console.WriteLine("Warning: MtcClientのパスが設定されていません。");
                    }
                    if (string.IsNullOrEmpty(version))
                    {
                        Console.WriteLine("Warning: Versionが設定されていません。");
                    }

                    // For example, "${MTC-Developer}\master\*.def" becomes
                    // "<Dropbox>\MTC-Developer\master\*.def". An unset version or client folder
                    // puts an empty string in its place, after the warnings above.
                    string defFile = filename.Replace("${MTC-Developer}", dropBoxFolder)
                                             .Replace("${Version}", version)
                                             .Replace("${MTC-Client}", mtcClientFolder);
                    // With a bare file name the directory part is empty, so the search starts at
                    // the working directory.
                    string currentFolder = Path.GetDirectoryName(defFile);
                    if (string.IsNullOrEmpty(currentFolder))
                    {
                        currentFolder = "./";
                    }
                    string file = Path.GetFileName(defFile);
                    // The file part is used as a search pattern over all subfolders, so wildcards
                    // can match many files. A folder that does not exist makes Directory.GetFiles
                    // throw.
                    string[] filenames = Directory.GetFiles(currentFolder, file, SearchOption.AllDirectories);
                    string tmpFolder = Environment.CurrentDirectory;
                    foreach (string name in filenames)
                    {
                        // Each matched file gets a fresh Converter, so no state carries over
                        // between files. The setters must run before Execute.
                        Converter converter = new Converter();
                        converter.SetMtcDeveloperFolder(dropBoxFolder);
                        converter.SetVersionFolder(version);
                        converter.SetDefineChangeDirectoryFlag(defineChangeDirectoryFlag);
                        converter.SetMtcClientFolder(mtcClientFolder);
                        converter.Execute(name);
                        allErrorCnt += converter.errorCnt;
                        // This resets the working directory captured before the loop, so relative
                        // paths for the next match resolve from the same place.
                        Environment.CurrentDirectory = tmpFolder;
                        Console.WriteLine("");
                    }
                }
            }
            if(allErrorCnt != 0)
            {
                Console.WriteLine(string.Format("ERROR: {0}箇所のエラーがありました。", allErrorCnt));
            }
            return 0;
        }

        /// <summary>
        /// Checks the info.json under APPDATA first and falls back to LOCALAPPDATA only when the
        /// first gives an empty result.
        /// </summary>
        private static string GetDropboxFolder()
        {
            string result = GetDropboxFolderSub("APPDATA");
            if (!string.IsNullOrEmpty(result))
            {
                return result;
            }

            result = GetDropboxFolderSub("LOCALAPPDATA");
            return result;
        }

        /// <summary>
        /// If the variable is unset, "" is used, which makes the path relative:
        /// "Dropbox\info.json".
        /// </summary>
        private static string GetDropboxFolderSub(string envName)
        {
            // JSONファイルから取得する
            string file = Path.Combine(Environment.GetEnvironmentVariable(envName) ?? "", "Dropbox", "info.json");
            string folder = string.Empty;

            // Any failure, such as a missing file or bad JSON, is swallowed and leaves folder
            // empty, which the caller treats as not found.
            try
            {
                // JSONファイル読み込み
                Encoding enc = Encoding.GetEncoding("utf-8");
                using (StreamReader sr = new StreamReader(file, enc))
                {
                    string json = sr.ReadToEnd();

                    DropboxInfo info = JsonConvert.DeserializeObject<DropboxInfo>(json);
                    // The business account's path takes priority over the personal one.
                    if (info.business != null)
                    {
                        folder = info.business.path;
                    }
                    else if (info.personal != null)
                    {
                        folder = info.personal.path;
                    }

                }
            }
            catch (Exception)
            {
            }
            return folder;
        }
    }
}
