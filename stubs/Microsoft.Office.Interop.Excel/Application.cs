// Stands in for the Excel interop assembly (Microsoft.Office.Interop.Excel): the program's
// calls are served by NPOI, and a book handed to the user (Visible = true) is saved as a new
// .xls file in the working directory.
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using NPOI.HSSF.UserModel;

namespace Microsoft.Office.Interop.Excel
{
    public interface _Application
    {
        Workbooks Workbooks { get; }
        bool Visible { get; set; }
    }

    public class Application : _Application
    {
        private bool _visible;

        public Application()
        {
            Workbooks = new Workbooks(this);
        }

        public Workbooks Workbooks { get; }

        /// <summary>
        /// Showing the application hands its books to the user: each one is saved to its own file,
        /// and from then on every change to it is saved there too.
        /// </summary>
        public bool Visible
        {
            get { return _visible; }
            set
            {
                _visible = value;
                if (value)
                    foreach (var book in Workbooks.Books)
                        book.Save();
            }
        }

        /// <summary>The range last copied, which the next Insert puts in.</summary>
        internal Range Clipboard { get; set; }

        public void Quit()
        {
            foreach (var book in Workbooks.Books)
                book.Book.Close();
            Workbooks.Books.Clear();
            Clipboard = null;
        }
    }

    public class Workbooks
    {
        private readonly Application _application;

        internal Workbooks(Application application)
        {
            _application = application;
        }

        internal List<Workbook> Books { get; } = new List<Workbook>();

        /// <summary>A new book from an .xls template, or a blank one for Missing.Value.</summary>
        public Workbook Add(object Template)
        {
            Workbook book;
            if (Template == null || Template is Missing)
            {
                var blank = new HSSFWorkbook();
                blank.CreateSheet("Лист1");
                book = new Workbook(_application, blank, "Книга");
            }
            else
            {
                var path = (string)Template;
                book = new Workbook(_application, Read(path), Workbook.NameOf(path));
            }
            Books.Add(book);
            return book;
        }

        public Workbook Open(string Filename, object UpdateLinks, object ReadOnly, object Format, object Password,
            object WriteResPassword, object IgnoreReadOnlyRecommended, object Origin, object Delimiter, object Editable,
            object Notify, object Converter, object AddToMru, object Local, object CorruptLoad)
        {
            var book = new Workbook(_application, Read(Filename), Workbook.NameOf(Filename));
            Books.Add(book);
            return book;
        }

        private static HSSFWorkbook Read(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new HSSFWorkbook(stream);
        }
    }

    public enum XlPlatform
    {
        xlWindows
    }
}
