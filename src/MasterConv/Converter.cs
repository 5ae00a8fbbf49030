/*
 * Converts spreadsheet master data into text or workbook files, driven by a line-based definition
 * file. Execute registers an empty message and passes the definition to readDefineFile, which
 * reads it as a keyword state machine. That walk collects sheet names, row ranges, a composite
 * format with column references, validation columns and file names into fields. Each Conv keyword
 * then runs ReadMasterData and OutputStringLists with whatever has been collected so far. Cells in
 * columns typed MesNo go into a shared, de-duplicated message list that OutputStringLists writes
 * as a separate table, and errors are counted in errorCnt and logged rather than thrown.
 */
using System;

namespace MasterConv
{
    /// <summary>
    /// State gathered by readDefineFile lives in these fields and is read by the conversion
    /// methods, so one instance carries its settings across every Conv section of a definition.
    /// </summary>
    public class Converter
    {
        /// <summary>
        /// Parser states for readDefineFile; each value other than Unknown and Conv matches a
        /// section keyword whose indented lines it consumes, while Unknown and Conv have no
        /// handling, so indented lines under them are ignored.
        /// </summary>
        public enum TokenEnum
        {
            Unknown = 0,
            Sheet = 1,
            Row = 2,
            HeaderDefRow = 3,
            Header = 4,
            Format = 5,
            Footer = 6,
            InputFile = 7,
            OutputFile = 8,
            OutputSheet = 9,
            Conv = 10,
            StringFile = 11,
            ValidationCheck = 12,
            utf8bom = 13,
        }

        /// <summary>
        /// Describes one referenced spreadsheet column: its name as written in the definition, its
        /// resolved zero-based index and the value type that selects how its cells are converted.
        /// </summary>
        public class ColumnParam
        {
            public enum ValueType
            {
                Unknown = 0,
                Boolean = 1,
                Enum = 2,
                Numeric = 3,
                String = 4,
                StringMesNo = 5,
                DateTime = 6,
                Time = 7
            };
            /// <summary>
            /// Defaults to Unknown, which passes numeric and boolean cell values through in their
            /// native form.
            /// </summary>
            public ValueType type;

            /// <summary>
            /// -1 means not yet resolved; a '$' reference sets it when parsed, otherwise
            /// ProcessStateHeaderRow fills it by matching header text.
            /// </summary>
            public int ColumnNo = -1;
            public string ColumnName = string.Empty;

            public ColumnParam()
            {
            }
            /// <summary>
            /// Stores the name and, only when it contains '$', converts the text from the first '$'
            /// onward with NPOI's column-letter conversion, so "$C" resolves to 2 at once while a
            /// plain header name stays at -1.
            /// </summary>
            public void SetColumnName2No(string columnName)
            {
                ColumnName = columnName;
                int index = columnName.IndexOf("$");
                if (index >= 0)
                {
                    ColumnNo = ConvColumnName2No(columnName.Substring(index));
                }
            }
            /// <summary>
            /// Zero-based: "A" gives 0 and "AB" gives 27.
            /// </summary>
            static public int ConvColumnName2No(string columnName)
            {
                return NPOI.SS.Util.CellReference.ConvertColStringToIndex(columnName);
            }
            /// <summary>
            /// Inverse of ConvColumnName2No: 0 gives "A".
            /// </summary>
            static public string ConvColumnNo2Name(int num)
            {
                return NPOI.SS.Util.CellReference.ConvertNumToColString(num);
            }
        }
        /// <summary>
        /// One-based sheet row numbers to convert, rebuilt from RowRange for each sheet.
        /// </summary>
        private System.Collections.Generic.List<int> rowList = new System.Collections.Generic.List<int>();
        /// <summary>
        /// De-duplicated message strings; a string's index is the number written into MesNo
        /// columns. The list is shared across every sheet and Conv section.
        /// </summary>
        private System.Collections.Generic.List<string> messageLists = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Columns referenced by Format lines, one per distinct name; a column's list index is both
        /// its placeholder number in TextFormat and its position in each row's argument list.
        /// </summary>
        private System.Collections.Generic.List<ColumnParam> columnParamData = new System.Collections.Generic.List<ColumnParam>();
        /// <summary>
        /// Columns that must hold a non-empty, non-false, non-zero value for a row to be output.
        /// </summary>
        private System.Collections.Generic.List<ColumnParam> validationCheckColumnParamData = new System.Collections.Generic.List<ColumnParam>();

        /// <summary>
        /// Sheets read for each Conv; Sheet sections add entries and this code never removes them,
        /// so later sections extend the list.
        /// </summary>
        private System.Collections.Generic.List<string> InputSheetNames = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Folders that FileReplacement substitutes for the ${MTC-Developer}, ${MTC-Client} and
        /// ${Version} placeholders; they must be set before readDefineFile reads the file-name
        /// lines that use them.
        /// </summary>
        public string MtcDeveloperFolder = string.Empty;
        public string MtcClientFolder = string.Empty;
        public string VersionFolder = string.Empty;
        /// <summary>
        /// The last InputFile value wins; ReadMasterData opens it when Conv is reached.
        /// </summary>
        private string InputFileName = string.Empty;
        /// <summary>
        /// Sheet name for .xls and .xlsx output; when empty, each output file's name without
        /// extension is used.
        /// </summary>
        private string OutputSheetName = string.Empty;
        /// <summary>
        /// Every OutputFile entry receives the same converted text; entries accumulate across
        /// sections.
        /// </summary>
        private System.Collections.Generic.List<string> OutputFileNameLists = new System.Collections.Generic.List<string>();
        private System.Collections.Generic.List<string> OutputStringFileNameLists = new System.Collections.Generic.List<string>();
        /// <summary>
        /// When true, readDefineFile changes the process-wide current directory to the definition
        /// file's folder, so relative input and output paths resolve from there for the rest of the
        /// run.
        /// </summary>
        public bool DefineChangeDirectoryFlag = false;

        /// <summary>
        /// Raw range text from the Row section, expanded per sheet by ProcessStateRow.
        /// </summary>
        string RowRange = string.Empty;
        /// <summary>
        /// Written before any data rows; Format lines fill it with comma-joined headings, and a
        /// TextHeader section replaces it with literal lines.
        /// </summary>
        string TextHeader = string.Empty;
        /// <summary>
        /// Composite format for one data row, e.g. "{0},{1}", filled by ProcessStateFormat.
        /// </summary>
        string TextFormat = string.Empty;
        string TextFooter = string.Empty;

        /// <summary>
        /// Counts every OutputError call; Execute reports success only when it is zero, and a
        /// non-zero count also stops row output for later sheets.
        /// </summary>
        public int errorCnt = 0;
        /// <summary>
        /// Selects whether CSV output gets a UTF-8 byte order mark.
        /// </summary>
        bool utf8bomFlag = false;
        /// <summary>
        /// Accumulates every logged line, errors included, each followed by a newline.
        /// </summary>
        public string logMessage = string.Empty;

        /// <summary>
        /// One-based row holding the column headings; set by HeaderDefRow.
        /// </summary>
        int HeaderRow = 0;

        /// <summary>
        /// Returns the existing index for a repeated string, so equal texts share one message
        /// number; otherwise appends and returns the new last index. Lookup is a linear scan, so
        /// cost grows with the number of messages.
        /// </summary>
        public int AddMessage(string mes)
        {
            int index = messageLists.IndexOf(mes);
            if (index >= 0)
            {
                return index;
            }
            messageLists.Add(mes);
            return messageLists.Count - 1;
        }

        /// <summary>
        /// Resolves each column still at -1 by scanning the header row for a string cell, or a
        /// formula whose cached result is a string, whose text equals the column name once line
        /// feeds are removed. A match is stored in the shared ColumnParam, so later sheets reuse
        /// the index found on the first sheet without checking their own headers. Each column left
        /// unresolved is reported as an error; callers rely on errorCnt rather than the return
        /// value.
        /// </summary>
        private bool ProcessStateHeaderRow(NPOI.SS.UserModel.IRow row, System.Collections.Generic.List<ColumnParam> ColumnParamList)
        {
            bool result = true;
            foreach (ColumnParam col in ColumnParamList)
            {
                if (col.ColumnNo < 0)
                {
                    if (null != row)
                    {
                        foreach (NPOI.SS.UserModel.ICell cell in row.Cells)
                        {
                            if (null != cell)
                            {
                                NPOI.SS.UserModel.CellType cellType = cell.CellType;
                                // Formula cells are judged by their cached result type, so no
                                // evaluation is needed here.
                                if (cellType == NPOI.SS.UserModel.CellType.Formula)
                                {
                                    cellType = cell.CachedFormulaResultType;
                                }
                                if (cellType == NPOI.SS.UserModel.CellType.String)
                                {
                                    if (!string.IsNullOrEmpty(cell.StringCellValue))
                                    {
                                        // Lets a header cell with manual line breaks match a
                                        // single-line name from the definition.
                                        string str = cell.StringCellValue.Replace("\n", "");
                                        if (col.ColumnName == str)
                                        {
                                            col.ColumnNo = cell.ColumnIndex;
                                            // The first match wins when a heading repeats.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                if (col.ColumnNo < 0)
                {
                    OutputError(string.Format("ERROR: {0}行にはヘッダー='{1}'が見つかりませんでした", HeaderRow, col.ColumnName));
                    result = false;
                }
            }
            return result;
        }
        /// <summary>
        /// Expands comma-separated items, each a single row or a start-end range, into rowList.
        /// With lastRowNum 20, "2,5-7,10-" yields 2, 5, 6, 7 and 10 to 21, because an open end
        /// becomes lastRowNum + 1, the one-based number of the sheet's last row. A failed TryParse
        /// sets its output to 0, so an empty start as in "-3" yields rows 0 to 3. Items with more
        /// than one '-' are skipped.
        /// </summary>
        private void ProcessStateRow(string line, int lastRowNum)
        {
            var tokenRange = line.Split(',');
            foreach (string range in tokenRange)
            {
                string[] token = range.Split('-');
                switch (token.Length)
                {
                    case 1:
                        {
                            // A single item must be an integer; int.Parse otherwise throws
                            // FormatException, which none of the handlers in this class catch.
                            int start = int.Parse(token[0]);
                            rowList.Add(start);
                        }
                        break;
                    case 2:
                        {
                            int start = 1;
                            int.TryParse(token[0], out start);
                            int end = 0;
                            if (!int.TryParse(token[1], out end))
                            {
                                end = lastRowNum + 1;
                            }
                            for (int i = start; i <= end; i++)
                            {
                                rowList.Add(i);
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the "{n}" placeholder for a column, creating its ColumnParam on first use. A
        /// name used twice reuses its index, so "$B" in two Format entries gives "{0}" both times
        /// and the row supplies that cell once.
        /// </summary>
        private string SetColumnParamColumnName(string columnName)
        {
            var ret = columnParamData.Find(x => x.ColumnName == columnName);
            if (ret == null)
            {
                ret = new ColumnParam();
                ret.SetColumnName2No(columnName);
                columnParamData.Add(ret);
            }
            return "{" + columnParamData.IndexOf(ret) + "}";
        }
        /// <summary>
        /// Parses one Format line of ';'-separated entries, each "heading[,column[,type]]". Each
        /// entry appends its heading to TextHeader and a placeholder to TextFormat; the column
        /// comes from the second field, or from the heading itself when that field is missing or
        /// empty. For example, "Id,$A,numeric;Name" adds "Id,Name" and "{0},{1}", with column A
        /// typed Numeric and "Name" left to header matching.
        /// </summary>
        private void ProcessStateFormat(string line)
        {
            var tokenRange = line.Split(';');
            foreach (string range in tokenRange)
            {
                // Blank entries, such as one after a trailing ';', add nothing.
                if (!string.IsNullOrEmpty(range.Trim()))
                {
                    var token = range.Split(',');

                    string columnName;
                    string headerName = string.Empty;
                    // A separator precedes every entry after the first, including entries that
                    // continue text left by earlier lines of the same Format section.
                    if (TextHeader.Length > 0)
                    {
                        TextHeader += ",";
                    }
                    if (token.Length >= 1)
                    {
                        headerName = token[0].Trim();
                        TextHeader += headerName;
                    }
                    columnName = string.Empty;
                    if (TextFormat.Length > 0)
                    {
                        TextFormat += ",";
                    }
                    if (token.Length >= 2)
                    {
                        // Normalised by ProcessStateColumn, which may report an error and drop
                        // characters.
                        columnName = ProcessStateColumn(token[1].Trim());
                    }
                    if (!string.IsNullOrEmpty(columnName))
                    {
                        TextFormat += SetColumnParamColumnName(columnName);
                    }
                    else
                    {
                        TextFormat += SetColumnParamColumnName(headerName);
                    }
                    if (token.Length >= 3)
                    {
                        string valueType = token[2].Trim();

                        // The recognised type words, compared without case, are MesNo, numeric,
                        // string, datetime and time; any other word leaves Unknown.
                        ColumnParam.ValueType type = ColumnParam.ValueType.Unknown;
                        // MesNo is tested outside the chain below; since none of those branches
                        // matches "MesNo", the StringMesNo result stands.
                        if (string.Compare(valueType, "MesNo", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            type = ColumnParam.ValueType.StringMesNo;
                        }
                        if (string.Compare(valueType, "numeric", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            type = ColumnParam.ValueType.Numeric;
                        }
                        else if (string.Compare(valueType, "string", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            type = ColumnParam.ValueType.String;
                        }
                        else if (string.Compare(valueType, "datetime", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            type = ColumnParam.ValueType.DateTime;
                        }
                        else if (string.Compare(valueType, "time", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            type = ColumnParam.ValueType.Time;
                        }
                        // The type goes onto the shared ColumnParam found by the same name used
                        // for the placeholder, so when several entries name one column, the last
                        // one that gives a type decides its conversion everywhere.
                        if (!string.IsNullOrEmpty(columnName))
                        {
                            var ret = columnParamData.Find(x => x.ColumnName == columnName);
                            if (ret != null)
                            {
                                ret.type = type;
                            }
                        }
                        else
                        if (!string.IsNullOrEmpty(headerName))
                        {
                            var ret = columnParamData.Find(x => x.ColumnName == headerName);
                            if (ret != null)
                            {
                                ret.type = type;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Normalises a column reference: whitespace is removed, letters are kept, and lowercase
        /// letters are uppercased only after a '$'. Before any '$', other characters are kept, so
        /// "Item No." becomes "ItemNo."; after it they are reported as errors and dropped, so "$a1"
        /// gives "$A" plus an error.
        /// </summary>
        private string ProcessStateColumn(string line)
        {
            string columnName = string.Empty;
            int columnIndex = 0;
            bool dolMarkFlag = false;
            while (columnIndex < line.Length)
            {
                char c = line[columnIndex++];
                if (c == '$')
                {
                    dolMarkFlag = true;
                    columnName += c.ToString();
                }
                else
                if (c >= 'A' && c <= 'Z')
                {
                    columnName += c.ToString();
                }
                else
                if (c >= 'a' && c <= 'z')
                {
                    if (dolMarkFlag)
                    {
                        columnName += char.ToUpper(c).ToString();
                    }
                    else
                    {
                        columnName += c.ToString();
                    }
                }
                else
                if (!char.IsWhiteSpace(c))
                {
                    if (dolMarkFlag)
                    {
                        OutputError(string.Format("ERROR: {0}はカラム名として正しくありません", line));
                    }
                    else
                    {
                        columnName += c.ToString();
                    }
                }
            }
            return columnName;
        }
        /// <summary>
        /// Parses a ValidationCheck line of comma-separated column references into
        /// validationCheckColumnParamData, skipping names already present and references that
        /// normalise to empty.
        /// </summary>
        private void ProcessStateValidationCheckColumn(string line)
        {
            var tokenRange = line.Split(',');
            foreach (string range in tokenRange)
            {
                var columnName = ProcessStateColumn(range);
                if (!string.IsNullOrEmpty(columnName))
                {
                    var ret = validationCheckColumnParamData.Find(x => x.ColumnName == columnName);
                    if (ret == null)
                    {
                        ret = new ColumnParam();
                        ret.SetColumnName2No(columnName);
                        validationCheckColumnParamData.Add(ret);
                    }
                }
            }
        }
        /// <summary>
        /// Reads the definition line by line as a state machine. Text from '#' onward is removed; a
        /// line starting with a tab or space supplies a value to the current section, and any other
        /// line is a keyword, matched without case, that switches section. Conv runs the conversion
        /// at once with the settings read so far, so sections must precede the Conv they apply to,
        /// and one file can hold several conversions.
        /// </summary>
        private void readDefineFile(string fullpath)
        {
            string path = System.IO.Path.GetDirectoryName(fullpath);
            string file = System.IO.Path.GetFileName(fullpath);
            // Changes the working directory for the whole process, then opens the file by its bare
            // name relative to that directory.
            if (DefineChangeDirectoryFlag)
            {
                System.Environment.CurrentDirectory = path;
                fullpath = file;
            }
            TokenEnum currentState = TokenEnum.Unknown;
            // The definition is decoded as UTF-8.
            System.Text.Encoding enc = System.Text.Encoding.GetEncoding("utf-8");
            try
            {
                using (System.IO.StreamReader sr = new System.IO.StreamReader(fullpath, enc))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Values cannot contain '#', because everything after it is dropped,
                        // Format lines included.
                        int n = line.IndexOf('#');
                        if (n >= 0)
                        {
                            line = line.Substring(0, n).TrimEnd();
                        }
                        if (line.Length > 0)
                        {
                            // Indentation separates value lines from keywords; a line holding only
                            // whitespace is skipped.
                            if (line[0] == '\t' || line[0] == ' ')
                            {
                                string text = line.Trim();
                                if (text.Length <= 0)
                                {
                                    continue;
                                }
                                switch (currentState)
                                {
                                    case TokenEnum.Sheet:
                                        {
                                            InputSheetNames.Add(text);
                                        }
                                        break;
                                    // Only the last Row line is kept.
                                    case TokenEnum.Row:
                                        {
                                            RowRange = text;
                                        }
                                        break;
                                    // A non-integer value is ignored and the previous HeaderRow
                                    // stays.
                                    case TokenEnum.HeaderDefRow:
                                        {
                                            int r = 0;
                                            if (int.TryParse(text, out r))
                                            {
                                                HeaderRow = r;
                                            }
                                        }
                                        break;
                                    case TokenEnum.Format:
                                        {
                                            // Escape sequences such as \t in the line are decoded
                                            // before parsing.
                                            line = System.Text.RegularExpressions.Regex.Unescape(text);
                                            ProcessStateFormat(line);
                                        }
                                        break;
                                    // Several lines join with newlines into the text written
                                    // before the data.
                                    case TokenEnum.Header:
                                        {
                                            if (TextHeader.Length > 0)
                                            {
                                                TextHeader += System.Environment.NewLine;
                                            }
                                            TextHeader += text;
                                        }
                                        break;
                                    case TokenEnum.Footer:
                                        {
                                            if (TextFooter.Length > 0)
                                            {
                                                TextFooter += System.Environment.NewLine;
                                            }
                                            TextFooter += text;
                                        }
                                        break;
                                    case TokenEnum.InputFile:
                                        {
                                            // Placeholders are expanded when the line is read, so
                                            // the folder setters must run before Execute.
                                            InputFileName = FileReplacement(text);
                                        }
                                        break;
                                    case TokenEnum.OutputFile:
                                        {
                                            OutputFileNameLists.Add(FileReplacement(text));
                                        }
                                        break;
                                    case TokenEnum.OutputSheet:
                                        {
                                            OutputSheetName = text;
                                        }
                                        break;
                                    case TokenEnum.StringFile:
                                        {
                                            OutputStringFileNameLists.Add(FileReplacement(text));
                                        }
                                        break;
                                    case TokenEnum.ValidationCheck:
                                        {
                                            ProcessStateValidationCheckColumn(text);
                                        }
                                        break;
                                    // Any value other than true or false, compared without case,
                                    // leaves the flag unchanged.
                                    case TokenEnum.utf8bom:
                                        {
                                            if (string.Compare(text, "true", StringComparison.OrdinalIgnoreCase) == 0)
                                            {
                                                utf8bomFlag = true;
                                            }
                                            else
                                            if (string.Compare(text, "false", StringComparison.OrdinalIgnoreCase) == 0)
                                            {
                                                utf8bomFlag = false;
                                            }
                                        }
                                        break;
                                }
                            }
                            else
                            {
                                if (string.Compare(line, "Sheet", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    currentState = TokenEnum.Sheet;
                                }
                                else
                                if (string.Compare(line, "Row", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    currentState = TokenEnum.Row;
                                }
                                else
                                if (string.Compare(line, "HeaderDefRow", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    currentState = TokenEnum.HeaderDefRow;
                                }
                                else
                                if (string.Compare(line, "Format", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    // A new Format section discards earlier headings and format.
                                    // columnParamData is not cleared, so columns from an earlier
                                    // layout are still resolved against the header row and read
                                    // for every row.
                                    currentState = TokenEnum.Format;
                                    TextHeader = string.Empty;
                                    TextFormat = string.Empty;
                                }
                                else
                                if (string.Compare(line, "TextHeader", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    // A TextHeader section replaces headings built by Format lines
                                    // read before it.
                                    currentState = TokenEnum.Header;
                                    TextHeader = string.Empty;
                                }
                                else
                                if (string.Compare(line, "TextFooter", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    currentState = TokenEnum.Footer;
                                    TextFooter = string.Empty;
                                }
                                else
                                if (string.Compare(line, "InputFile", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    currentState = TokenEnum.InputFile;
                                }
                                else
                                if (string.Compare(line, "OutputFile", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    currentState = TokenEnum.OutputFile;
                                }
                                else
                                if (string.Compare(line, "OutputSheet", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    currentState = TokenEnum.OutputSheet;
                                }
                                else
                                if (string.Compare(line, "StringFile", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    currentState = TokenEnum.StringFile;
                                }
                                else
                                if (string.Compare(line, "ValidationCheck", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    currentState = TokenEnum.ValidationCheck;
                                }
                                else
                                if (string.Compare(line, "UTF8BOM", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    currentState = TokenEnum.utf8bom;
                                }
                                else
                                if (string.Compare(line, "Conv", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    // Conversion runs here, before the rest of the file is read;
                                    // the string tables are written afterwards so they include
                                    // messages gathered by this conversion.
                                    currentState = TokenEnum.Conv;
                                    ReadMasterData();
                                    OutputStringLists();
                                }
                                else
                                {
                                    // An unknown keyword counts as an error, but parsing
                                    // continues.
                                    OutputError(string.Format("ERROR: 不明なキーワードがありました={0}", line));
                                }
                            }
                        }
                    }
                    sr.Close();
                }
            }
            catch (System.IO.FileNotFoundException)
            {
                // A missing definition file leaves errorCnt non-zero, so Execute returns false.
                OutputError(string.Format("ERROR: ファイルが見つかりませんでした。{0}", fullpath));
            }
            catch (System.IO.IOException ex)
            {
                OutputError(ex.Message);
            }
        }
        /// <summary>
        /// Opens InputFileName read-only while letting others keep it open for writing, and picks
        /// the NPOI workbook class by extension: XSSF for .xlsx, HSSF for .xls. The extension test
        /// is case-sensitive, and a file with any other name is opened but not converted, with no
        /// error recorded.
        /// </summary>
        public void ReadMasterData()
        {
            try
            {
                using (System.IO.FileStream stream = new System.IO.FileStream(InputFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    OutputLog("入力ファイル名 = " + InputFileName);
                    if (InputFileName.EndsWith(".xlsx"))
                    {
                        NPOI.SS.UserModel.IWorkbook workbook = new NPOI.XSSF.UserModel.XSSFWorkbook(stream);
                        ReadMasterDataImpl(workbook);
                    }
                    else if (InputFileName.EndsWith(".xls"))
                    {
                        NPOI.SS.UserModel.IWorkbook workbook = new NPOI.HSSF.UserModel.HSSFWorkbook(stream);
                        ReadMasterDataImpl(workbook);
                    }
                    stream.Close();
                }
            }
            catch (System.IO.FileNotFoundException)
            {
                OutputError(string.Format("ERROR:ファイルが見つかりませんでした。{0}", InputFileName));
            }
            catch (System.IO.IOException ex)
            {
                OutputError(ex.Message);
            }
        }
        /// <summary>
        /// Builds one text block: the header, then the rows of each listed sheet in order, then the
        /// footer, and writes that same block to every output file. A missing sheet is an error and
        /// is skipped, but the error it raises also stops rows being emitted for the sheets after
        /// it.
        /// </summary>
        private void ReadMasterDataImpl(NPOI.SS.UserModel.IWorkbook workbook)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            if (TextHeader.Length > 0)
            {
                sb.AppendLine(TextHeader);
            }
            foreach (var sheetName in InputSheetNames)
            {
                var worksheet = workbook.GetSheet(sheetName);
                if (worksheet == null)
                {
                    OutputError(string.Format("ERROR: シートがありませんでした={0}", sheetName));
                    continue;
                }
                NPOI.SS.UserModel.ICreationHelper cHelper = workbook.GetCreationHelper();
                ReadSheetMasterDataImpl(sb, worksheet, cHelper);
            }
            if (TextFooter.Length > 0)
            {
                sb.AppendLine(TextFooter);
            }
            foreach (var outputFile in OutputFileNameLists)
            {
                if (string.IsNullOrEmpty(outputFile))
                {
                    continue;
                }
                ExcelFileOutput(outputFile, sb);
            }
            workbook.Close();
        }
        /// <summary>
        /// Converts one sheet: expands the row list and resolves header columns. Then, for each
        /// listed row that exists and passes validation, it converts every column's cell by cell
        /// type and declared type into an argument list and formats it with TextFormat.
        /// </summary>
        private void ReadSheetMasterDataImpl(System.Text.StringBuilder sb, NPOI.SS.UserModel.ISheet worksheet, NPOI.SS.UserModel.ICreationHelper creationHelper)
        {
            NPOI.SS.UserModel.IFormulaEvaluator evaluator = creationHelper.CreateFormulaEvaluator();
            NPOI.SS.UserModel.DataFormatter formatter = new NPOI.SS.UserModel.DataFormatter();
            int lastRowNum = worksheet.LastRowNum;
            rowList.Clear();
            ProcessStateRow(RowRange, lastRowNum);
            // HeaderRow is one-based; NPOI row indexes are zero-based.
            NPOI.SS.UserModel.IRow headerRow = worksheet.GetRow(HeaderRow - 1);

            ProcessStateHeaderRow(headerRow, columnParamData);
            ProcessStateHeaderRow(headerRow, validationCheckColumnParamData);
            // Any error so far, whether from the definition, a missing sheet or header matching,
            // skips every row of this sheet.
            if (errorCnt != 0)
            {
                return;
            }
            foreach (int rowNo in rowList)
            {
                NPOI.SS.UserModel.IRow row = worksheet.GetRow(rowNo - 1);
                // Listed rows that are beyond the sheet or were never created are skipped
                // silently.
                if (null == row)
                {
                    continue;
                }
                // A row passes only if every validation column holds a value that is not blank,
                // false, zero or an empty string; other cell types, such as error cells, do not
                // fail it.
                bool ValidationCheck = true;
                foreach (ColumnParam col in validationCheckColumnParamData)
                {
                    NPOI.SS.UserModel.ICell cell = row.GetCell(col.ColumnNo);
                    if (null == cell)
                    {
                        ValidationCheck = false;
                        continue;
                    }
                    NPOI.SS.UserModel.CellType cellType = cell.CellType;
                    if (cellType == NPOI.SS.UserModel.CellType.Formula)
                    {
                        cellType = cell.CachedFormulaResultType;
                    }
                    // Each continue in this switch moves on to the next validation column.
                    switch (cellType)
                    {
                        case NPOI.SS.UserModel.CellType.Blank:
                            ValidationCheck = false;
                            continue;
                        case NPOI.SS.UserModel.CellType.Boolean:
                            if (cell.BooleanCellValue == false)
                            {
                                ValidationCheck = false;
                            }
                            continue;
                        case NPOI.SS.UserModel.CellType.Numeric:
                            if (cell.NumericCellValue == 0)
                            {
                                ValidationCheck = false;
                            }
                            continue;
                        case NPOI.SS.UserModel.CellType.String:
                            if (string.IsNullOrEmpty(cell.StringCellValue))
                            {
                                ValidationCheck = false;
                            }
                            continue;
                    }
                }
                if (ValidationCheck == false)
                {
                    continue;
                }

                //  1899年12月31日 00:00:00
                var baseTime = new DateTime(1899, 12, 31, 0, 0, 0, 0, DateTimeKind.Utc);
                // Holds one argument per columnParamData entry, in the same order, so {n} in
                // TextFormat picks column n; every path below adds exactly one value.
                System.Collections.Generic.List<object> dataList = new System.Collections.Generic.List<object>();
                foreach (ColumnParam col in columnParamData)
                {
                    NPOI.SS.UserModel.ICell cell = row.GetCell(col.ColumnNo);
                    if (null != cell)
                    {
                        NPOI.SS.UserModel.CellType cellType = cell.CellType;
                        if (cellType == NPOI.SS.UserModel.CellType.Formula)
                        {
                            cellType = cell.CachedFormulaResultType;
                        }
                        switch (cellType)
                        {
                            // A blank cell becomes the empty message's index for MesNo (0 when
                            // Execute has registered it first), 0 for Numeric, and an empty string
                            // otherwise.
                            case NPOI.SS.UserModel.CellType.Blank:
                                {
                                    if (ColumnParam.ValueType.StringMesNo == col.type)
                                    {
                                        int messageNo = AddMessage("");
                                        dataList.Add(messageNo);
                                        continue;
                                    }
                                    if (ColumnParam.ValueType.Numeric == col.type)
                                    {
                                        dataList.Add(0);
                                        continue;
                                    }
                                    dataList.Add("");
                                }
                                continue;

                            // Boolean cells are accepted only for Unknown or Boolean columns; any
                            // other type logs an error and emits an empty string.
                            case NPOI.SS.UserModel.CellType.Boolean:
                                {
                                    switch (col.type)
                                    {
                                        case ColumnParam.ValueType.Unknown:
                                        case ColumnParam.ValueType.Boolean:
                                            dataList.Add(cell.BooleanCellValue);
                                            break;
                                        default:
                                            OutputError(string.Format("ERROR:  bool型ではないデータ {0}行 {1}列", rowNo, col.ColumnName));
                                            dataList.Add("");
                                            break;
                                    }

                                }
                                continue;
                            // For numeric cells, String uses DataFormatter to give the text the
                            // spreadsheet would display, DateTime emits DateCellValue formatted in
                            // the current culture, and unlisted types such as MesNo log an error
                            // and emit 0.
                            case NPOI.SS.UserModel.CellType.Numeric:
                                {
                                    switch (col.type)
                                    {
                                        case ColumnParam.ValueType.Unknown:
                                        case ColumnParam.ValueType.Numeric:
                                            dataList.Add(cell.NumericCellValue);
                                            break;
                                        case ColumnParam.ValueType.String:
                                            {
                                                dataList.Add(formatter.FormatCellValue(cell, evaluator));
                                            }
                                            break;
                                        case ColumnParam.ValueType.DateTime:
                                            {
                                                dataList.Add(cell.DateCellValue.ToString());
                                            }
                                            break;
                                        // Time turns the date value into elapsed hours, minutes
                                        // and seconds since the base time, so hours keep counting
                                        // past a day. A value one day, 2 hours, 5 minutes and 9
                                        // seconds past the base gives "26:5:9", without zero
                                        // padding.
                                        case ColumnParam.ValueType.Time:
                                            {
                                                var ts = cell.DateCellValue - baseTime;
                                                int h = (int)ts.TotalHours;
                                                int m = ts.Minutes;
                                                int s = ts.Seconds;
                                                dataList.Add(string.Format("{0}:{1}:{2}", h, m, s));
                                            }
                                            break;
                                        default:
                                            OutputError(string.Format("ERROR:  数値型ではないデータ {0}行 {1}列", rowNo, col.ColumnName));
                                            dataList.Add(0);
                                            break;
                                    }
                                }
                                continue;
                            case NPOI.SS.UserModel.CellType.String:
                                {
                                    // MesNo text is normalised like other strings and replaced by
                                    // its message index.
                                    if (ColumnParam.ValueType.StringMesNo == col.type)
                                    {
                                        string retStr = ReadMasterDataString(cell);
                                        int messageNo = AddMessage(retStr);
                                        dataList.Add(messageNo);
                                        continue;
                                    }
                                    // Numeric columns parse the text as an integer; on failure an
                                    // error is logged and 0 is emitted.
                                    if (ColumnParam.ValueType.Numeric == col.type)
                                    {
                                        if (cellType == NPOI.SS.UserModel.CellType.String)
                                        {
                                            int num = 0;
                                            if (!int.TryParse(cell.StringCellValue, out num))
                                            {
                                                OutputError(string.Format("ERROR: 数字に変換できませんでした。 シート名={0} 行={1} 列={2}", worksheet.SheetName, rowNo, col.ColumnName));
                                            }
                                            dataList.Add(num);
                                        }
                                        else
                                        {
                                            dataList.Add(cell.NumericCellValue);
                                        }
                                    }
                                    else
                                    {
                                        // Other types emit the text with line breaks escaped,
                                        // wrapped in double quotes when empty or containing a
                                        // comma so it stays one CSV field.
                                        string retStr = ReadMasterDataString(cell);
                                        if(retStr.Length == 0 || retStr.Contains(","))
                                        {
                                            retStr = "\"" + retStr + "\"";
                                        }
                                        dataList.Add(retStr);
                                    }
                                }
                                continue;
                            // Remaining cell types, such as error cells, log an error and emit an
                            // empty string.
                            default:
                                OutputError(string.Format("ERROR:  想定外のデータ シート名={0} 行={1} 列={2}", worksheet.SheetName, rowNo, col.ColumnName));
                                dataList.Add("");
                                continue;
                        }
                    }
                    // Reached only when the row has no cell in this column. It logs a warning
                    // without raising errorCnt and emits a type default; the default is null for
                    // most types, which string.Format renders as empty.
                    OutputLog(string.Format("warning:  シート名={0} 行={1} 列={2} にデータがありません ", worksheet.SheetName,rowNo, col.ColumnName ));
                    switch(col.type)
                    {
                        case ColumnParam.ValueType.Boolean:
                            dataList.Add(false);
                            break;
                        case ColumnParam.ValueType.Numeric:
                            dataList.Add(0);
                            break;
                        default:
                            dataList.Add(null);
                            break;
                    }
                }
                // TextFormat gets only placeholders and commas from ProcessStateFormat, so each
                // line is the converted values joined by commas.
                string line = string.Format(TextFormat, dataList.ToArray());
                sb.AppendLine(line);
            }
        }
        /// <summary>
        /// Writes the text block to a file chosen by extension, compared without case. A .csv file
        /// gets the text as is, in UTF-8 with or without a BOM per utf8bomFlag. .xls and .xlsx get
        /// a new one-sheet workbook filled by splitting the text into lines and fields, and any
        /// other extension writes nothing. Failures are logged as errors rather than thrown.
        /// </summary>
        private void ExcelFileOutput(string OutputExcelName, System.Text.StringBuilder sb)
        {
            try
            {
                OutputLog("出力ファイル名 = " + OutputExcelName);
                string str = sb.ToString();
                NPOI.SS.UserModel.IWorkbook workbook = null;
                var fileExt = System.IO.Path.GetExtension(OutputExcelName).ToLower();
                if (fileExt == ".csv")
                {
                    System.Text.Encoding enc = new System.Text.UTF8Encoding(utf8bomFlag);
                    System.IO.File.WriteAllText(OutputExcelName, str, enc);
                }
                else
                if (fileExt == ".xls")
                {
                    workbook = new NPOI.HSSF.UserModel.HSSFWorkbook();
                }
                else
                if (fileExt == ".xlsx")
                {
                    var xssfWorkbook = new NPOI.XSSF.UserModel.XSSFWorkbook();
                    // The package properties get a fixed creation time and creator rather than the
                    // current ones.
                    xssfWorkbook.Package.GetPackageProperties().SetCreatedProperty(new DateTime(2018, 06, 27, 3, 0, 0));
                    xssfWorkbook.Package.GetPackageProperties().SetCreatorProperty("MasterConv");
                    workbook = xssfWorkbook;
                }
                if (workbook != null)
                {
                    string sheetName = OutputSheetName;
                    if (string.IsNullOrEmpty(sheetName))
                    {
                        sheetName = System.IO.Path.GetFileNameWithoutExtension(OutputExcelName);
                    }
                    NPOI.SS.UserModel.ISheet sheet = workbook.CreateSheet(sheetName);
                    // Lines are split on the platform newline that AppendLine wrote; empty lines,
                    // including the trailing one, create no row and do not advance rowNo.
                    var tokenRange = str.Split(new string[] { System.Environment.NewLine }, StringSplitOptions.None);
                    int rowNo = 0;
                    foreach (string range in tokenRange)
                    {
                        if (range.Length > 0)
                        {
                            NPOI.SS.UserModel.IRow row = sheet.GetRow(rowNo);
                            if (row == null)
                            {
                                row = sheet.CreateRow(rowNo);
                            }
                            int colNo = 0;
                            int i = 0;
                            // A minimal CSV split: each double quote toggles quoted mode and is
                            // dropped, and commas inside quotes stay in the field, so a,"x,y",3
                            // yields cells a, x,y and the number 3. A field after the last comma
                            // is written only when non-empty, while empty fields between commas
                            // still create empty text cells.
                            bool startDQ = false;
                            string token = string.Empty;
                            while (i < range.Length)
                            {
                                char c = range[i++];
                                if (c == '"')
                                {
                                    startDQ = !startDQ;
                                }
                                else
                                if (c == ',' && !startDQ)
                                {
                                    {
                                        SetCell(row, colNo, token);
                                        colNo++;
                                        token = string.Empty;
                                    }
                                }
                                else
                                {
                                    token += c.ToString();
                                }
                            }
                            if (token.Length > 0)
                            {
                                SetCell(row, colNo, token);
                                colNo++;
                            }
                            rowNo++;
                        }
                    }
                    // FileMode.Create overwrites any existing file.
                    using (System.IO.FileStream stream = new System.IO.FileStream(OutputExcelName, System.IO.FileMode.Create))
                    {
                        workbook.Write(stream);
                    }
                }
            }
            catch (System.IO.IOException ex)
            {
                OutputError(ex.Message);
            }
            catch (Exception ex)
            {
                OutputError(ex.ToString());
            }
        }

        /// <summary>
        /// Creates the cell if needed and stores text that parses as a double in the current
        /// culture as a number, so "007" becomes 7; everything else stays text.
        /// </summary>
        private void SetCell(NPOI.SS.UserModel.IRow row, int columnNo, string token)
        {
            NPOI.SS.UserModel.ICell cell = row.GetCell(columnNo);
            if (cell == null)
            {
                cell = row.CreateCell(columnNo);
            }
            if (double.TryParse(token, out double num))
            {
                cell.SetCellValue(num);
            }
            else
            {
                cell.SetCellValue(token);
            }
        }

        /// <summary>
        /// Copies the cell text with each CR, LF or CRLF line break replaced by the two characters
        /// backslash and n. For example, a, CRLF, b becomes a\nb on one line, so a multi-line cell
        /// stays a single CSV field.
        /// </summary>
        private string ReadMasterDataString(NPOI.SS.UserModel.ICell cell)
        {
            string str = string.Empty;
            int i = 0;
            while (i < cell.StringCellValue.Length)
            {
                char c = cell.StringCellValue[i++];
                if (c == '\r')
                {
                    str += "\\n";
                    if((i < cell.StringCellValue.Length) && (cell.StringCellValue[i] == '\n'))
                    {
                        i++;
                    }
                }
                else if (c == '\n')
                {
                    str += "\\n";
                }
                else
                {
                    str += c.ToString();
                }
            }
            return str;
        }

        /// <summary>
        /// Writes the shared message list to every StringFile: a blank line, a comment row, a
        /// heading row, then one row per message, in index order, repeated across three columns.
        /// The string file's name without extension appears only on the first message row. The list
        /// is not cleared, so each Conv writes every message collected so far, starting with
        /// message 0.
        /// </summary>
        private void OutputStringLists()
        {
            foreach (string outputFileName in OutputStringFileNameLists)
            {
                if (string.IsNullOrEmpty(outputFileName))
                {
                    continue;
                }
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("");
                sb.AppendLine(",// コード文字列データ");
                sb.AppendLine(",No,ラベル,備考,フォントID,英語,日本語(おとな),日本語(こども)");
                string fileLabel = System.IO.Path.GetFileNameWithoutExtension(outputFileName);
                foreach (string str in messageLists)
                {
                    // Messages containing a comma are quoted so ExcelFileOutput or a CSV reader
                    // keeps them in one field.
                    sb.AppendLine(string.Format(",,{0},,,{1},{1},{1}", fileLabel, str.Contains(",") ? "\"" + str + "\"" : str));
                    fileLabel = string.Empty;
                }
                ExcelFileOutput(outputFileName, sb);
            }
        }
        /// <summary>
        /// Registers the empty string first so it takes index 0 and blank MesNo cells map to it,
        /// then processes the definition. Returns true only if no error was recorded during this or
        /// any earlier call on this instance.
        /// </summary>
        public bool Execute(string defFile)
        {
            AddMessage("");
            OutputLog(string.Format("定義ファイル名 = {0}", defFile));
            readDefineFile(defFile);
            return (errorCnt == 0);
        }
        /// <summary>
        /// Every log line goes both to logMessage and to the console.
        /// </summary>
        private void OutputLog(string detail)
        {
            logMessage += detail + System.Environment.NewLine;
            Console.WriteLine(detail);
        }
        /// <summary>
        /// Errors are logged like any other line; the only difference is the errorCnt increment
        /// that Execute and the per-sheet check read.
        /// </summary>
        private void OutputError(string detail)
        {
            errorCnt++;
            OutputLog(detail);
        }
        /// <summary>
        /// Releases nothing; it only suppresses finalization.
        /// </summary>
        public void Dispose()
        {
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Replaces the three folder placeholders case-sensitively; a folder that is still empty
        /// replaces its placeholder with an empty string.
        /// </summary>
        string FileReplacement(string filename)
        {
            return filename.Replace("${MTC-Developer}", MtcDeveloperFolder).Replace("${Version}", this.VersionFolder).Replace("${MTC-Client}", this.MtcClientFolder);
        }
        public void SetMtcDeveloperFolder(string folder)
        {
            MtcDeveloperFolder = folder;
        }
        public void SetVersionFolder(string folder)
        {
            this.VersionFolder = folder;
        }
        public void SetDefineChangeDirectoryFlag(bool flag)
        {
            DefineChangeDirectoryFlag = flag;
        }
        /// <summary>
        /// Unlike the other setters, a null or empty value is ignored and the previous folder is
        /// kept.
        /// </summary>
        public void SetMtcClientFolder(string dir)
        {
            if (!string.IsNullOrEmpty(dir))
            {
                this.MtcClientFolder = dir;
            }
        }
    }
}
