/*
 * Runs the program's entry point end to end. Each test builds a temporary folder with a Dropbox
 * info.json, a workbook from ConverterTests.MakeBook and a definition file. It calls Main through
 * RunMain with console output captured, then checks the exit code, the printed text or the CSV
 * written. SetDropbox and the folder tests change process-wide state (APPDATA, LOCALAPPDATA,
 * current directory, Console.Out), so the assembly attribute keeps the tests from running in
 * parallel.
 */
using System;
using System.IO;
using MasterConv;
using Xunit;

// Program.Main の試験は環境変数とカレントフォルダーを変えるので並列に走らせない
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MasterConv.Tests
{
    public class ProgramTests
    {
        // Program.Main はプログラムのエントリポイントとして呼ぶ
        static int RunMain(out string output, params string[] args)
        {
            // The original writer is kept so the finally block can put it back even when Main
            // throws; otherwise later tests would print into this test's StringWriter.
            TextWriter console = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                // The entry point is found through the assembly that declares Converter. Args are
                // wrapped in an object array because Main takes a single string[] parameter, and
                // the cast assumes Main returns int.
                return (int)typeof(Converter).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
                // Read after restoring the console, so it holds everything Main printed.
                output = writer.ToString();
            }
        }

        // APPDATA の Dropbox/info.json に business と personal を書き、business のフォルダーを返す
        static string SetDropbox(string dir)
        {
            Directory.CreateDirectory(Path.Combine(dir, "Dropbox"));
            // Personal comes first in the JSON, yet ${MTC-Developer} resolves under business in
            // the test below, so Main takes the business entry.
            File.WriteAllText(Path.Combine(dir, "Dropbox", "info.json"), "{\"personal\": {\"path\": \"" + Path.Combine(dir, "personal")
                + "\"}, \"business\": {\"path\": \"" + Path.Combine(dir, "business") + "\"}}");
            // The change is process-wide and stays for later tests.
            Environment.SetEnvironmentVariable("APPDATA", dir);
            return Path.Combine(dir, "business");
        }

        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            Assert.Equal(0, RunMain(out string output));
            Assert.Contains("MasterConv [-dcd] [-v[バージョン]] [-client フォルダ名] 定義ファイル名", output);
        }

        [Fact]
        public void ReplacesVersionClientAndDeveloperFolders()
        {
            string dir = ConverterTests.NewFolder();
            string developer = Path.Combine(SetDropbox(dir), "MTC-Developer");
            string client = Path.Combine(dir, "client");
            Directory.CreateDirectory(developer);
            Directory.CreateDirectory(client);
            // Renamed to match ${MTC-Client}/Items_${Version}.xlsx once -v1.0 and -client expand
            // it to client/Items_1.0.xlsx.
            File.Move(ConverterTests.MakeBook(dir, "xlsx"), Path.Combine(client, "Items_1.0.xlsx"));
            File.WriteAllText(Path.Combine(developer, "items_1.0.def"), "InputFile\n\t${MTC-Client}/Items_${Version}.xlsx\nSheet\n\tItems\n"
                + "HeaderDefRow\n\t2\nRow\n\t3\nFormat\n\tID,,numeric\nOutputFile\n\t${MTC-Developer}/out_${Version}.csv\nConv\n");

            // The definition path itself holds placeholders and expands to
            // developer/items_1.0.def.
            Assert.Equal(0, RunMain(out string output, "-v1.0", "-client", client, "${MTC-Developer}/items_${Version}.def"));
            Assert.Equal("ID\n1\n", File.ReadAllText(Path.Combine(developer, "out_1.0.csv")));
        }

        [Fact]
        public void DcdConvertsEveryMatchInItsOwnFolder()
        {
            string dir = ConverterTests.NewFolder();
            SetDropbox(dir);
            string sub = Path.Combine(dir, "defs", "sub");
            Directory.CreateDirectory(sub);
            // Gives defs/defs.def and defs/sub/sub.def, each beside its own Items.xls.
            foreach (string folder in new[] { Path.GetDirectoryName(sub), sub })
            {
                ConverterTests.MakeBook(folder, "xls");
                File.WriteAllText(Path.Combine(folder, Path.GetFileName(folder) + ".def"), "InputFile\n\tItems.xls\nSheet\n\tItems\n"
                    + "HeaderDefRow\n\t2\nRow\n\t3\nFormat\n\tID,,numeric\nOutputFile\n\tout.csv\nConv\n");
            }
            string start = Environment.CurrentDirectory;
            Environment.CurrentDirectory = dir;
            try
            {
                Assert.Equal(0, RunMain(out string output, "-v1", "-client", dir, "-dcd", "defs/*.def"));
            }
            finally
            {
                Environment.CurrentDirectory = start;
            }
            // One output per folder shows that the pattern reached the subfolder and that relative
            // names resolved against each definition's own folder.
            Assert.Equal("ID\n1\n", File.ReadAllText(Path.Combine(dir, "defs", "out.csv")));
            Assert.Equal("ID\n1\n", File.ReadAllText(Path.Combine(sub, "out.csv")));
        }

        [Fact]
        public void ErrorsAreCountedAndMissingDropboxEndsWithOne()
        {
            string dir = ConverterTests.NewFolder();
            SetDropbox(dir);
            File.WriteAllText(Path.Combine(dir, "bad.def"), "Unknown\n");
            // An unknown keyword is counted and reported, but the exit code stays 0.
            Assert.Equal(0, RunMain(out string output, "-v1", "-client", dir, Path.Combine(dir, "bad.def")));
            Assert.Contains("ERROR: 1箇所のエラーがありました。", output);

            string empty = ConverterTests.NewFolder();
            // With no info.json under either folder, no Dropbox path is found and Main returns 1.
            Environment.SetEnvironmentVariable("APPDATA", empty);
            Environment.SetEnvironmentVariable("LOCALAPPDATA", empty);
            Assert.Equal(1, RunMain(out output, "-v1", "-client", dir, Path.Combine(dir, "bad.def")));
            Assert.Contains("DropBoxのパスが見つかりません。", output);
        }
    }
}
