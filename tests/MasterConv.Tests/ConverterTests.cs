using System.IO;
using System.Linq;
using System.Text;
using MasterConv;
using NPOI.SS.UserModel;
using Xunit;

namespace MasterConv.Tests
{
    public class ConverterTests
    {
        // 2行目がヘッダー、3行目からデータのシート「Items」を作る
        public static string MakeBook(string dir, string ext)
        {
            // The extension picks the format: "xls" builds a binary HSSF book, anything else an
            // XSSF (.xlsx) book.
            IWorkbook book = ext == "xls" ? new NPOI.HSSF.UserModel.HSSFWorkbook() : new NPOI.XSSF.UserModel.XSSFWorkbook();
            ISheet sheet = book.CreateSheet("Items");
            // Row 1 holds only a title, so HeaderDefRow 2 points at the header and the data starts
            // at sheet row 3 (IDs 1 to 5).
            sheet.CreateRow(0).CreateCell(0).SetCellValue("アイテム一覧");
            // Column 有効 mixes true, false, 1.0, 0.0 and a missing cell. Row 3 gives its ID as a
            // string. The 説明 text of ID 1 is repeated for ID 4.
            object[][] rows =
            {
                new object[] { "ID", "名前", "説明", "時間", "有効", "式" },
                new object[] { 1.0, "剣", "よく切れる\n剣", 0.5, true, "=\"x\"" },
                new object[] { 2.0, "盾, 大", "", 0.25, false, "=1/0" },
                new object[] { "3", "杖", "魔法, 強い", 1.5, 1.0 },
                new object[] { 4.0, "弓", "よく切れる\n剣", 0.75, 0.0 },
                new object[] { 5.0, "槍", "突く", 0.125, null },
            };
            for (int r = 0; r < rows.Length; r++)
            {
                IRow row = sheet.CreateRow(r + 1);
                for (int c = 0; c < rows[r].Length; c++)
                {
                    object v = rows[r][c];
                    if (v == null)
                    {
                        // A null creates no cell at all, while "" below creates a blank cell with
                        // no value.
                        continue;
                    }
                    ICell cell = row.CreateCell(c);
                    if (v is double d) cell.SetCellValue(d);
                    else if (v is bool b) cell.SetCellValue(b);
                    else if (((string)v).StartsWith("=")) cell.SetCellFormula(((string)v).Substring(1));
                    else if ((string)v != "") cell.SetCellValue((string)v);
                }
            }
            // Every formula is evaluated so its cached result is saved in the file. "=1/0" is
            // stored as an error result.
            book.GetCreationHelper().CreateFormulaEvaluator().EvaluateAll();
            string path = Path.Combine(dir, "Items." + ext);
            using (var stream = File.Create(path))
            {
                book.Write(stream);
            }
            return path;
        }

        public static string NewFolder()
        {
            // A random subfolder keeps each test's files apart from every other run.
            string dir = Path.Combine(Path.GetTempPath(), "MasterConvTests", Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        // 入力ブックと定義ファイルを作って Program.Main と同じく Execute する
        static Converter Run(string dir, string body, string ext = "xlsx")
        {
            string def = Path.Combine(dir, "test.def");
            File.WriteAllText(def, "InputFile\n\t" + MakeBook(dir, ext) + "\nSheet\n\tItems\nHeaderDefRow\n\t2\n" + body);
            var converter = new Converter();
            converter.Execute(def);
            return converter;
        }

        [Theory]
        [InlineData("xlsx")]
        [InlineData("xls")]
        public void ConvertsSelectedRowsToCsv(string ext)
        {
            string dir = NewFolder();
            string csv = Path.Combine(dir, "out.csv");
            // "3-4,6" selects sheet rows 3, 4 and 6, which are IDs 1, 2 and 4. Time fractions of a
            // day become h:m:s, for example 0.5 gives 12:0:0 and 0.75 gives 18:0:0. MesNo numbers
            // each distinct text: the repeated text of ID 4 gets 1 again, and the empty text gets
            // 0.
            var converter = Run(dir, "Row\n\t3-4,6  # 行\nFormat\n\tID,,numeric;Name,$b,string;Desc,説明,MesNo;Time,$D,time\n"
                + "TextFooter\n\tEND\nUTF8BOM\n\ttrue\nOutputFile\n\t" + csv + "\nConv\n", ext);

            Assert.Equal(0, converter.errorCnt);
            // The output starts with a BOM, quotes the value containing a comma, and ends with the
            // footer line.
            Assert.Equal("\uFEFFID,Name,Desc,Time\n1,剣,1,12:0:0\n2,\"盾, 大\",0,6:0:0\n4,弓,1,18:0:0\nEND\n",
                Encoding.UTF8.GetString(File.ReadAllBytes(csv)));
        }

        [Fact]
        public void WritesXlsxAndXlsWithNumericCells()
        {
            string dir = NewFolder();
            string[] outputs = { Path.Combine(dir, "out.xlsx"), Path.Combine(dir, "out.xls") };
            // Two OutputFile lines write the same data once as .xlsx and once as .xls. TextHeader
            // renames the header cells.
            Run(dir, "Row\n\t3\nFormat\n\tID,,numeric;名前\nTextHeader\n\t番号,名前\nOutputSheet\n\tアイテム\nOutputFile\n\t"
                + string.Join("\n\t", outputs) + "\nConv\n");

            foreach (string output in outputs)
            {
                using (var stream = File.OpenRead(output))
                {
                    ISheet sheet = WorkbookFactory.Create(stream).GetSheet("アイテム");
                    Assert.Equal("番号", sheet.GetRow(0).GetCell(0).StringCellValue);
                    Assert.Equal(CellType.Numeric, sheet.GetRow(1).GetCell(0).CellType);
                    Assert.Equal(1.0, sheet.GetRow(1).GetCell(0).NumericCellValue);
                    Assert.Equal("剣", sheet.GetRow(1).GetCell(1).StringCellValue);
                }
            }
        }

        [Fact]
        public void StringFileListsMessagesInNumberOrder()
        {
            string dir = NewFolder();
            string csv = Path.Combine(dir, "out.csv");
            string strings = Path.Combine(dir, "strings.csv");
            // "3-" runs to the last data row, so messages are numbered 1, 2 and 3 in order of
            // first appearance.
            Run(dir, "Row\n\t3-\nFormat\n\tDesc,説明,MesNo\nOutputFile\n\t" + csv + "\nStringFile\n\t" + strings + "\nConv\n");

            Assert.Equal("Desc\n1\n0\n2\n1\n3\n", File.ReadAllText(csv));
            // The first three lines are skipped. Newlines appear as a literal \n, a comma forces
            // quotes, and number 0 is not listed.
            Assert.Equal(new[] { ",,strings,,,,,", ",,,,,よく切れる\\n剣,よく切れる\\n剣,よく切れる\\n剣", ",,,,,\"魔法, 強い\",\"魔法, 強い\",\"魔法, 強い\"", ",,,,,突く,突く,突く" },
                File.ReadAllLines(strings).Skip(3));
        }

        [Fact]
        public void SecondFormatAfterConvReplacesTheFirst()
        {
            string dir = NewFolder();
            string csv = Path.Combine(dir, "out.csv");
            // The second Conv overwrites out.csv with only the new format.
            Run(dir, "Row\n\t3\nFormat\n\tID,,numeric\nOutputFile\n\t" + csv + "\nConv\nFormat\n\t名前\nConv\n");

            Assert.Equal("名前\n剣\n", File.ReadAllText(csv));
        }

        [Fact]
        public void ValidationCheckLeavesOutFalseZeroAndEmptyRows()
        {
            string dir = NewFolder();
            string csv = Path.Combine(dir, "out.csv");
            Run(dir, "Row\n\t3-\nValidationCheck\n\t有効\nFormat\n\tID,,numeric\nOutputFile\n\t" + csv + "\nConv\n");

            // Only the true row (ID 1) and the 1.0 row (ID 3) pass. false, 0.0 and the missing
            // cell are dropped.
            Assert.Equal("ID\n1\n3\n", File.ReadAllText(csv));
        }

        [Theory]
        [InlineData("Unknown\nRow\n\t3\nFormat\n\tID\n")]
        [InlineData("Sheet\n\tNothing\nRow\n\t3\nFormat\n\tID\n")]
        [InlineData("Row\n\t3\nFormat\n\tID,存在しない\n")]
        [InlineData("Row\n\t3\nFormat\n\tName,名前,numeric\n")]
        [InlineData("Row\n\t3\nFormat\n\t式,$F,numeric\n")]
        [InlineData("Row\n\t4\nFormat\n\t式,$F\n")]
        [InlineData("Row\n\t3\nFormat\n\tID\nOutputSheet\n\tA/B\n")]
        public void EachErrorIsCounted(string body)
        {
            string dir = NewFolder();
            var converter = Run(dir, body + "OutputFile\n\t" + Path.Combine(dir, "out.xlsx") + "\nConv\n");

            // Each bad definition must add exactly one error, no more.
            Assert.Equal(1, converter.errorCnt);
        }

        [Fact]
        public void MissingInputFileIsReportedAndNothingWritten()
        {
            string dir = NewFolder();
            string csv = Path.Combine(dir, "out.csv");
            var converter = Run(dir, "InputFile\n\t" + Path.Combine(dir, "none.xlsx") + "\nFormat\n\tID\nOutputFile\n\t" + csv + "\nConv\n");

            Assert.Equal(1, converter.errorCnt);
            Assert.Contains("ファイルが見つかりませんでした", converter.logMessage);
            // When the input is missing, no output file is created at all.
            Assert.False(File.Exists(csv));
        }
    }
}
