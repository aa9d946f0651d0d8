// Stands in for the Excel interop assembly (Microsoft.Office.Interop.Excel): a workbook is an
// NPOI HSSFWorkbook, saved as a new .xls file once the application is shown.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using NPOI.HSSF.UserModel;

namespace Microsoft.Office.Interop.Excel
{
    public interface _Workbook
    {
        Sheets Worksheets { get; }
    }

    public class Workbook : _Workbook
    {
        private readonly string _name;
        private string _fileName;

        internal Workbook(Application application, HSSFWorkbook book, string name)
        {
            Application = application;
            Book = book;
            _name = name;
            Worksheets = new Sheets(this);
        }

        internal Application Application { get; }

        internal HSSFWorkbook Book { get; }

        public Sheets Worksheets { get; }

        public Sheets Sheets { get { return Worksheets; } }

        /// <summary>Date styles made for cells whose own format is General, by that style's index.</summary>
        internal Dictionary<short, HSSFCellStyle> DateStyles { get; } = new Dictionary<short, HSSFCellStyle>();

        /// <summary>The template's or file's name without folder and extension.</summary>
        internal static string NameOf(string path)
        {
            return Path.GetFileNameWithoutExtension(path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1));
        }

        /// <summary>Called after every change: a book already handed to the user is saved again.</summary>
        internal void Changed()
        {
            if (Application.Visible)
                Save();
        }

        /// <summary>
        /// Writes the book to "{name} {date time}.xls" in the working directory; the file is chosen
        /// on the first save and kept for the later ones.
        /// </summary>
        internal void Save()
        {
            if (_fileName == null)
            {
                var stem = Path.Combine(Environment.CurrentDirectory, _name + " " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"));
                _fileName = stem + ".xls";
                for (int i = 2; File.Exists(_fileName); i++)
                    _fileName = stem + " (" + i + ").xls";
            }
            Book.ForceFormulaRecalculation = true;
            using (var stream = new FileStream(_fileName, FileMode.Create, FileAccess.Write))
                Book.Write(stream);
        }
    }

    public class Sheets
    {
        private readonly List<Worksheet> _sheets = new List<Worksheet>();

        internal Sheets(Workbook workbook)
        {
            for (int i = 0; i < workbook.Book.NumberOfSheets; i++)
                _sheets.Add(new Worksheet(workbook, workbook.Book.GetSheetAt(i)));
        }

        /// <summary>The sheet by its 1-based number.</summary>
        [IndexerName("_Default")]
        public dynamic this[object Index] { get { return get_Item(Index); } }

        public dynamic get_Item(object Index)
        {
            return _sheets[Convert.ToInt32(Index) - 1];
        }
    }
}
