/*
 * Exports and marks ambulance case records. A derived view holds the grid's filterable collection
 * and the search object. The base turns any sequence of CaseRegistryView items into Excel
 * workbooks through COM automation: a flat table, a list from a template, a cost statement grouped
 * by MO, or one call card per record. The marking methods ToEKMP, OutEKMP, ToMEE and OutMEE first
 * ask the user to confirm. They then add or delete rows in the sank database, set or clear a
 * SANK_* flag on Cases in the main database, and recompute the combined exp code from all three
 * flags. The export and marking methods use only the items passed in, not Items or Search.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows;
using Ambulance.BaseClasses;
using SocialExplorer.IO.FastDBF;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;
using Xceed.Wpf.DataGrid;
using Xceed.Wpf.DataGrid.FilterExtension;
using Dapper;

namespace Ambulance.UI
{
    /// <summary>
    /// Base for registry views. Derived classes implement SetFilters, and this base adds the
    /// collection view, a record-count label and the export and marking operations. It derives from
    /// Notifier, whose OnPropertyChanged the Items setter calls.
    /// </summary>
    internal abstract class RegistryViewBase : Notifier
    {
        #region Collection

        /// <summary>
        /// Backing field of Items. It stays null until a derived class assigns Items, and Count
        /// reads it directly, so reading Count earlier throws.
        /// </summary>
        private DataGridCollectionView _items;

        #endregion

        #region Search

        private RegistrySearchBase _search;

        /// <summary>
        /// A plain get/set pair over _search with no change notification, visible only to derived
        /// classes.
        /// </summary>
        protected RegistrySearchBase Search
        {
            get { return _search; }
            set { _search = value; }
        }

        #endregion

        /// <summary>
        /// Abstract hook each derived view must implement; nothing in this base calls it.
        /// </summary>
        protected abstract void SetFilters();

        /// <summary>
        /// The setter raises a change notification named "Items", so a grid bound to it picks up a
        /// newly assigned collection view.
        /// </summary>
        public DataGridCollectionView Items { get { return _items; } protected set { _items = value; OnPropertyChanged("Items"); } }

        /// <summary>
        /// Rebuilt on every read: a Russian label meaning "Number of records:" followed by
        /// _items.Count.
        /// </summary>
        public string Count { get { return "Количество записей: " + _items.Count; } }
        
        /// <summary>
        /// Writes the items as a table in a new workbook. Row 1 holds column headers and each
        /// following row holds one item's values, in the order of the given columns. The values are
        /// first collected in a string array and then written in a single assignment.
        /// </summary>
        public void ToExcel(IEnumerable<CaseRegistryView> items, IList<Column> columns)
        {
            Microsoft.Office.Interop.Excel.Application oXL;
            Microsoft.Office.Interop.Excel.Workbook oWB;
            Microsoft.Office.Interop.Excel.Worksheet oSheet;
            Microsoft.Office.Interop.Excel.Range range;

            oXL = new Microsoft.Office.Interop.Excel.Application();
            oWB = oXL.Workbooks.Add(Missing.Value);
            oSheet = (Worksheet)oWB.Worksheets[1];
            // The window is made visible before the sheet is filled, so the user sees the workbook
            // while data is being written.
            oXL.Visible = true;
            

            oSheet.Cells.Clear();
            // Count() enumerates items once and the foreach below enumerates it again, so the
            // sequence must yield the same items both times. The item count plus one header row
            // sizes both the range and the array.
            int rows = items.Count();
            // The target range must match the array exactly. For 3 columns and 5 items,
            // GetExcelColumnName(3) is "C" and the range is "A1" to "C6".
            range = oSheet.get_Range("A1", GetExcelColumnName(columns.Count)+(rows+1));
            string[,] Array = new string[rows+1, columns.Count];
            for (int i = 0; i < columns.Count; i++)
            {
                // A FilterableColumn supplies its HeaderText; any other column falls back to
                // Title.ToString(), which throws if Title is null.
                if (columns[i] is FilterableColumn)
                    Array[0, i] = ((FilterableColumn) columns[i]).HeaderText;
                else
                    Array[0, i] = columns[i].Title.ToString();
            }

            // Data starts at array row 1, because row 0 holds the headers.
            int j = 1;
            foreach (CaseRegistryView item in items)
            {
                for (int i = 0; i < columns.Count; i++)
                {
                    // Each cell is read by reflection, using the column's FieldName as a public
                    // property name. If no property has that name, GetProperty returns null and
                    // the call throws a NullReferenceException.
                    var obj = item.GetType().GetProperty(columns[i].FieldName).GetValue(item, null);
                    // A null property value leaves the array element null, so that cell stays
                    // empty in the sheet.
                    if (obj != null)
                    {
                        // For a foreign-key column, the raw value is a key into ItemsSource, cast
                        // to IDictionary, and the mapped value is what gets written. A source that
                        // is not an IDictionary makes the cast throw.
                        if (columns[i].ForeignKeyConfiguration != null)
                        {
                            var items1 = (IDictionary)columns[i].ForeignKeyConfiguration.ItemsSource;
                            obj = items1[obj];
                        }
                        Array[j, i] = obj.ToString();
                    }
                }
                j++;
            }
            // One Value2 assignment sends the whole two-dimensional array to Excel. This is why
            // rows and columns are collected first instead of written cell by cell.
            range.Value2 = Array;
        }

        /// <summary>
        /// Fills the deceased-list template with one row per item from row 7 down, 17 columns wide,
        /// then writes the period title and the creation date and time. ds and de change only the
        /// title text, not which items are written.
        /// </summary>
        public void ToExcelV(IEnumerable<CaseRegistryView> items, DateTime ds, DateTime de)
        {
            Microsoft.Office.Interop.Excel.Application oXL;
            Microsoft.Office.Interop.Excel.Workbook oWB;
            Microsoft.Office.Interop.Excel.Worksheet oSheet;
            Microsoft.Office.Interop.Excel.Range oRng;

            oXL = new Microsoft.Office.Interop.Excel.Application();
            oWB = oXL.Workbooks.Add(Environment.CurrentDirectory + "\\Templates\\выборка по умершим.xls");
            oSheet = (Worksheet)oWB.Worksheets[1];
            // Cells on a Range are indexed relative to that range's top-left cell. All row and
            // column numbers below are therefore positions inside the template's used area.
            oRng = oSheet.UsedRange;
            int i = 0;
            string mek;
            string mee;
            string ekmp;
            string exp;


            // Russian month names, indexed by Month - 1, so January maps to index 0 and December
            // to index 11.
            string[] mies = new string[] { "январь", "февраль", "март", "апрель", "май", "июнь", "июль", "август", "сентябрь", "октябрь", "ноябрь", "декабрь" };
            foreach (CaseRegistryView item in items)
            {
                // Each sanction flag becomes its label when the column is non-null and an empty
                // string when it is null. Only nullness matters, not the stored value.
                mek = (item.SANK_MEK == null) ? "" : "МЭК";
                mee = (item.SANK_MEE == null) ? "" : "МЭЭ";
                ekmp = (item.SANK_EKMP == null) ? "" : "ЭКМП";
                exp = mek + mee + ekmp;

                // Row 7 + i is the i-th item's row. Column 1 gets a 1-based running number.
                oRng.Cells[7 + i, 1].Value2 = (i + 1);
                oRng.Cells[7 + i, 2].Value2 = item.PolSN.ToString();
                oRng.Cells[7 + i, 3].Value2 = item.HistoryNumber;
                oRng.Cells[7 + i, 4].Value2 = item.LastName;
                oRng.Cells[7 + i, 5].Value2 = item.FirstName;
                oRng.Cells[7 + i, 6].Value2 = item.SecondName;
                oRng.Cells[7 + i, 7].Value2 = (item.BirthDate == null) ? "" : item.BirthDate.Value.ToShortDateString();
                // Age in whole 365-day periods between birth and the case start, or 0 when the
                // birth date is unknown. The expression subtracts the remainder and divides: 10000
                // days gives 10000 % 365 = 145, and (10000 - 145) / 365 = 27.
                oRng.Cells[7 + i, 8].Value2 = (item.BirthDate == null) ? 0 : ((item.StartDate - item.BirthDate.Value).TotalDays - (item.StartDate - item.BirthDate.Value).TotalDays % 365) / 365;
                oRng.Cells[7 + i, 9].Value2 = mies[item.StartDate.Month - 1];
                oRng.Cells[7 + i, 10].Value2 = item.MOName;
                oRng.Cells[7 + i, 11].Value2 = (item.DiagCode == null) ? "" : item.DiagCode;
                oRng.Cells[7 + i, 12].Value2 = item.SMOName;
                oRng.Cells[7 + i, 13].Value2 = item.StartDate.Date.ToShortDateString();
                oRng.Cells[7 + i, 14].Value2 = (item.EndDate == null) ? "" : item.EndDate.Value.Date.ToShortDateString();
                oRng.Cells[7 + i, 15].Value2 = item.Sum;
                // exp is either empty or at least three characters long. The first branch
                // therefore runs whenever any flag is set, joining all three parts with spaces:
                // MEE alone yields " МЭЭ ". With no flag set, the item's own ExpType is shown.
                oRng.Cells[7 + i, 16].Value2 = (exp.Length>1)?(mek+" "+mee+" "+ekmp):item.ExpType;
                oRng.Cells[7 + i, 17].Value2 = item.CallResult;
                i++;
            }

            string s_start;
            string s_end;
            // The start label is replaced by a fixed text only when ds equals today's date at
            // midnight. Otherwise it is the month name and year of ds.
            if (ds == DateTime.Now.Date)
                s_start = "январь 2013";
            else
                s_start = mies[ds.Month - 1] + " " + ds.Year;

            // When de equals today, the current month and year are used. This gives the same text
            // as de's own month and year would.
            if (de == DateTime.Now.Date)
                s_end = " - " + mies[DateTime.Now.Month - 1] + " " + DateTime.Now.Year;
            else
                s_end = " - " + mies[de.Month - 1] + " " + de.Year;

            // Assigning to Cells directly, without Value2, still writes the string through the
            // cell's default property. The title covers the whole period.
            oRng.Cells[1, 1] = "Список умерших граждан прошедших в отчетах за период: " + s_start + s_end;
            // The creation date and the time of day go into fixed cells under the title.
            oRng.Cells[3, 3] = DateTime.Now.Date.ToShortDateString();
            oRng.Cells[4, 3] = DateTime.Now.TimeOfDay.ToString();
            // Unlike ToExcel, the window is shown only after all rows and the title are written.
            oXL.Visible = true;
        }

        /// <summary>
        /// Creates a provider-neutral parameter and turns a null value into DBNull.Value. This lets
        /// null middle names and birth dates reach the SQL as NULL, which the "is null" branches in
        /// the queries depend on.
        /// </summary>
        private static void AddParameter(System.Data.Common.DbCommand cmd, string name, object value)
        {
            var parameter = cmd.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            cmd.Parameters.Add(parameter);
        }

        /// <summary>
        /// Builds a cost statement for one person from a template. For each distinct MO among the
        /// items, it lists that person's cases in the period, queried from the database, followed
        /// by a subtotal line. It then records the statement in SprSum once per person and period.
        /// The columns argument is not read.
        /// </summary>
        public void ToSprSum(IEnumerable<CaseRegistryView> items, IList<Column> columns, DateTime ds, DateTime de)
        {
            // One DbWorker serves every query here. The using block disposes it when the method
            // exits, whether it returns normally or throws.
            using (var dbw = new DbWorker(AmbDb.Current))
            {
                Microsoft.Office.Interop.Excel.Application oXL;
                Microsoft.Office.Interop.Excel.Workbook oWB;
                Microsoft.Office.Interop.Excel.Worksheet oSheet;

                oXL = new Microsoft.Office.Interop.Excel.Application();
                oWB = oXL.Workbooks.Add(Environment.CurrentDirectory + "\\Templates\\справка о стоимости.xls");
                oSheet = (Worksheet)oWB.Worksheets[1];
                int rows = items.Count();
                decimal[] sum = new decimal[rows];
                string[] ms = new string[rows];
                DateTime[] s = new DateTime[rows];

                int m = 0;
              
                string[] mss = new string[rows];
                
                // The person is taken from the first item only, and an empty sequence makes
                // ElementAt throw. Other items add their MO names to the grouping, but the queries
                // always search by this first person's name and birth date.
                string lastname = items.ElementAt(0).LastName;
                string firstname=items.ElementAt(0).FirstName;
                string secondname=items.ElementAt(0).SecondName;
                DateTime? bdate=items.ElementAt(0).BirthDate;
               
                foreach (CaseRegistryView item in items)
                {
                    s[m] = item.StartDate;
                    ms[m] = item.MOName;
                    sum[m] = item.Sum;
                    m++;
                }
                // MMMM gives the month name of the current culture. The guillemets and the
                // trailing "г" are not format specifiers, so they are copied literally.
                oSheet.Cells[2, 4].Value2 ="от "+ DateTime.Now.ToString("«dd» MMMM yyyyг");
                oSheet.Cells[4, 2].Value2 = lastname+" "+firstname+" "+secondname;
                oSheet.Cells[6, 2].Value2 = "с " + ds.ToString("«dd» MMMM yyyyг")+"  по "+de.ToString("«dd» MMMM yyyyг");
                int s2=0;
                // Fills mss with the distinct MO names in order of first appearance; s2 ends as
                // their count. Slots past s2 stay null and the loop below never reads them.
                foreach (var moName in ms.Distinct())
                {
                    mss[s2] = moName;
                    s2++;
                }
                decimal sum1 = 0;
                int t2 = 0;
                // Row layout: the data rows start at row 11. Every inserted row and every MO
                // subtotal line shifts the next position down. The offset is moIndex + t2, where t2
                // counts all case rows written so far and moIndex counts the subtotal lines already
                // placed.
                for (int moIndex = 0; moIndex < s2; moIndex++)
                {
                    // Each MO's subtotal starts from zero. t2 is not reset here, so row positions
                    // and numbering keep growing across MOs.
                    sum1 = 0;
                    var cmd = dbw.CreateCommand();
                    // Selects the person's cases that start within ds..de, bounds included, at the
                    // MO whose ShortName equals the grouped MOName. For middle name and birth
                    // date, NULL matches NULL.
                    cmd.CommandText = @"select StartDate,SUM
                                                from Cases c join PersonalData pd on pd.Id=c.PatientId join MO on MO.Code=c.MOCode
                                                where StartDate>=@ds and StartDate<=@de 
                                                and LastName=@lastName and FirstName=@firstName and (SecondName=@secondName or SecondName is null and @secondName is null) and ShortName=@shortName and (BirthDate=@birthDate or BirthDate is null and @birthDate is null)";
                    AddParameter(cmd, "@ds", ds);
                    AddParameter(cmd, "@de", de);
                    AddParameter(cmd, "@lastName", lastname);
                    AddParameter(cmd, "@firstName", firstname);
                    AddParameter(cmd, "@secondName", secondname);
                    AddParameter(cmd, "@shortName", mss[moIndex]);
                    AddParameter(cmd, "@birthDate", bdate);
                    var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        // Copying the row and then inserting at the same place makes Excel insert
                        // a duplicate of it. Each new case line thus keeps the template row's
                        // formatting while the original moves down. Example: MO A with 2 cases
                        // uses rows 11 and 12, and its subtotal goes to row 13. MO B with 1 case
                        // then uses row 11+1+2=14, and its subtotal goes to row 15.
                        oSheet.Rows[11+moIndex+t2, Missing.Value].Copy();
                        oSheet.Rows[11+moIndex+t2, Missing.Value].Insert();
                        oSheet.Cells[11 + moIndex + t2, 1] = mss[moIndex];
                        // The running number is t2 + 1, so numbering continues across MOs: 1, 2
                        // under A and 3 under B in the example above.
                        oSheet.Cells[11 + moIndex + t2, 2] = (t2 + 1) + ".";
                        oSheet.Cells[11 + moIndex + t2, 3] = "скорая помощь";
                        oSheet.Cells[11 + moIndex + t2, 4] = reader[0];
                        oSheet.Cells[11 + moIndex + t2, 5] = "вызов скорой помощи";
                        t2++;
                        // The second column, SUM, is accumulated as a decimal. A NULL value there
                        // makes Convert.ToDecimal throw.
                        sum1 = sum1 + Convert.ToDecimal(reader[1]);

                    }
                    // Closing the reader frees the connection before the next command on the same
                    // worker is created and run.
                    reader.Close();
                    // The subtotal goes to the first row after this MO's last case line. That row
                    // position also accounts for the subtotal lines of earlier MOs.
                    oSheet.Cells[11 + moIndex+t2, 2] = "Стоимость оказанных медицинских услуг, по медицинской организации, составила: " + sum1;
                    
                }
                // Looks up an existing SprSum record with the same period, name and birth date,
                // again treating NULL as equal to NULL.
                var cmd1=dbw.CreateCommand();
                cmd1.CommandText=@"select ID
                                                from SprSum
                                                where Dstart=@ds and Dend=@de and LastName=@lastName and FirstName=@firstName and (SecondName=@secondName or SecondName is null and @secondName is null)  and (BirthDate=@birthDate or BirthDate is null and @birthDate is null)";
                AddParameter(cmd1, "@ds", ds);
                AddParameter(cmd1, "@de", de);
                AddParameter(cmd1, "@lastName", lastname);
                AddParameter(cmd1, "@firstName", firstname);
                AddParameter(cmd1, "@secondName", secondname);
                AddParameter(cmd1, "@birthDate", bdate);
                // ExecuteScalar returns null when no row matches, and Convert.ToInt32(null) is 0.
                // Zero therefore means "not yet recorded".
                int f = Convert.ToInt32(cmd1.ExecuteScalar());
                if(f==0)
                {
                                // Reuses cmd1, which already carries the six lookup parameters,
                                // and adds only @date. As a result, repeated statements for the
                                // same person and period insert at most one SprSum row.
                                cmd1.CommandText=@"INSERT INTO SprSum (Date,Dstart,Dend,LastName,FirstName,SecondName,BirthDate) 
                                                    VALUES (@date, @ds, @de, @lastName, @firstName, @secondName, @birthDate)";
                                AddParameter(cmd1, "@date", DateTime.Now.Date);
                                cmd1.ExecuteNonQuery();
                }
                // The workbook is shown only after both the sheet and the database work are done.
                oXL.Visible = true;
            }

        }

        /// <summary>
        /// Opens a separate workbook from the call-card template for each item. All workbooks share
        /// one Excel instance, which is made visible after the last one is filled. Every value goes
        /// to a fixed cell position inside the template's used range.
        /// </summary>
        public void ToKV(IEnumerable<CaseRegistryView> items)
        {
            Microsoft.Office.Interop.Excel.Application oXL;
            Microsoft.Office.Interop.Excel.Workbook oWB;
            Microsoft.Office.Interop.Excel.Worksheet oSheet;
            Microsoft.Office.Interop.Excel.Range oRng;

            oXL = new Microsoft.Office.Interop.Excel.Application();

            int HistoryNumber;
            string enough;
            DateTime Date;
            DateTime? ArrivalDate;
            DateTime? EndDate;
            string DiagCode;
            string DiagName;
            DateTime? BirthDate;
            string LastName;
            string FirstName;
            string SecondName;
            string PolSn;
            int CallResultId;
            int TmResultId;
            string CallResult;
            string TmResult;
            string CallType;
            string SMOName;
            string DoctorFullName;
            string DoctorSpecName;
            string Comment;
            string expType;
            string m_name;
            bool male;
            string doc;

            // Every item gets its own book from the template.
            foreach (CaseRegistryView item in items)
            {
                // Each iteration adds a new workbook from the template file in the Templates
                // folder under the current directory. The path therefore depends on the process's
                // current directory, not the executable's location.
                oWB = oXL.Workbooks.Add(Environment.CurrentDirectory + "\\Templates\\карта вызова.xls");
                oSheet = (Worksheet)oWB.Worksheets[1];
                oRng = oSheet.UsedRange;

                HistoryNumber = item.HistoryNumber;
                enough = item.WaitingPeriod;
                Date = item.StartDate;
                ArrivalDate = item.ArrivalDate;
                EndDate = item.EndDate;
                DiagCode = item.DiagCode;
                DiagName = item.DiagName;
                BirthDate = item.BirthDate;
                LastName = item.LastName;
                FirstName = item.FirstName;
                SecondName = item.SecondName;
                PolSn = item.PolSN.ToString();
                CallResultId = item.CallResultId;
                TmResultId = item.TmResultId;
                CallResult = item.CallResult;
                TmResult = item.TmResult;
                CallType = item.CallType;
                SMOName = item.SMOName;
                DoctorFullName = item.DoctorFullName;
                DoctorSpecName = item.DoctorSpecName;
                Comment = item.Comment;
                expType = item.ExpType;
                m_name = item.MOName;
                male = item.Male;
                doc = item.Doc;
                decimal sum = item.Sum;

                

                oRng.Cells[1, 1].Value2 = m_name;
                oRng.Cells[5, 8].Value2 = HistoryNumber;
                oRng.Cells[6, 5].Value2 = Date.ToShortDateString();
                // The start is written as date plus short time. The arrival and end cells stay
                // empty when those values are null.
                oRng.Cells[10, 1].Value2 = Date.ToShortDateString()+" "+Date.ToShortTimeString();
                oRng.Cells[10, 4].Value2 = (ArrivalDate == null) ? "" : ArrivalDate.Value.ToShortDateString() + " " + ArrivalDate.Value.ToShortTimeString();
                oRng.Cells[10, 7].Value2 = (EndDate == null) ? "" : EndDate.Value.ToShortDateString() + " " + EndDate.Value.ToShortTimeString();
                oRng.Cells[13, 3].Value2 = LastName;
                oRng.Cells[14, 3].Value2 = FirstName;
                oRng.Cells[15, 3].Value2 = SecondName;
                // Age, counted in the same whole-365-day way as in ToExcelV, and the birth date in
                // parentheses are written only when the birth date is known. Otherwise both cells
                // keep the template's content.
                if (BirthDate != null)
                {
                    oRng.Cells[16, 3].Value2 = ((Date - BirthDate.Value).TotalDays - (Date - BirthDate.Value).TotalDays % 365) / 365;
                    oRng.Cells[16, 4].Value2 = "(" + BirthDate.Value.ToShortDateString() + ")";
                }
                // The "V" mark goes to column 3 of row 17 when Male is true and to column 5
                // otherwise, so exactly one of the two cells is marked.
                if (male == true)
                    oRng.Cells[17, 3].Value2 = "V";
                else
                    oRng.Cells[17, 5].Value2 = "V";

                oRng.Cells[18, 3].Value2 = PolSn;

                oRng.Cells[19, 2].Value2 = SMOName;
                oRng.Cells[20, 4].Value2 = doc;
                oRng.Cells[26, 2].Value2 = DiagCode;
                oRng.Cells[27, 2].Value2 = DiagName;

                // Only TmResultId values 401, 402 and 403 place a mark, in columns 3, 5 and 7 of
                // row 30. Any other value leaves that row unmarked.
                if (TmResultId == 401)
                    oRng.Cells[30, 3].Value2 = "V";
                if (TmResultId == 402)
                    oRng.Cells[30,5].Value2 = "V";
                if (TmResultId == 403)
                    oRng.Cells[30,7].Value2 = "V";

                oRng.Cells[31, 3].Value2 = CallResult;

                oRng.Cells[33, 2].Value2 = DoctorFullName;
                oRng.Cells[35, 3].Value2 = sum;

            }
            oXL.Visible = true;
        }

        /// <summary>
        /// Converts a 1-based column number to letters in base 26 with no zero digit. 1 gives "A"
        /// and 26 gives "Z". For 28: (27 % 26) = 1 gives "B", then (28 - 1) / 26 = 1 gives "A", so
        /// the result is "AB". Zero or a negative number returns an empty string.
        /// </summary>
        static string GetExcelColumnName(int columnNumber)
        {
            int dividend = columnNumber;
            string columnName = String.Empty;
            while (dividend > 0)
            {
                // Subtracting 1 maps 1..26 onto 0..25, so 26 becomes "Z" instead of carrying over
                // into a new letter.
                int modulo = (dividend - 1) % 26;
                columnName =
                    Convert.ToChar(65 + modulo).ToString() + columnName;
                dividend = (dividend - modulo) / 26;
            }
            return columnName;
        }

        /// <summary>
        /// After a Yes confirmation, records an EKMP sanction (s_tip 3) for each item through the
        /// sank stored procedure. It then sets SANK_EKMP on the case and rewrites exp from all
        /// three flags. Items are processed one at a time, each with its own connections.
        /// </summary>
        public void ToEKMP(IEnumerable<CaseRegistryView> items)
        {
            if (MessageBox.Show("Вы действительно хотите отметить все записи на ЭКМП?", "", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                int caseId;
                int usl_ok=4;
                int? id_report;
                DateTime date_report;
                int lpu;
                int? smo;
                int tip = 3;
                int ist = 0;
                decimal s_sum = 0;

                // The s_ist value depends on the current company code: 45001 or 45002 gives 1, 45
                // gives 2, and any other code leaves 0.
                if (ProgramContext.Current.Company.Code == 45001 || ProgramContext.Current.Company.Code == 45002)
                    ist = 1;
                if (ProgramContext.Current.Company.Code == 45)
                    ist =2;
                
                    
                foreach (var item in items)
                {
                    // day becomes the last day of the start month. February checks for a leap
                    // year, so a February start in a leap year yields 29.
                    string day = "";
                    if (item.StartDate.Month == 1 || item.StartDate.Month == 3 || item.StartDate.Month == 5 || item.StartDate.Month == 7 || item.StartDate.Month == 8 || item.StartDate.Month == 10 || item.StartDate.Month == 12)
                        day = "31";
                    if (item.StartDate.Month == 4 || item.StartDate.Month == 6 || item.StartDate.Month == 9 || item.StartDate.Month == 11)
                        day = "30";
                    if (item.StartDate.Month == 2)
                        if (DateTime.IsLeapYear(item.StartDate.Year))
                            day = "29";
                        else
                            day = "28";
                    // The report date is the last day of the case's start month. It is built as a
                    // year-month-day string and parsed by Convert.ToDateTime under the current
                    // culture.
                    date_report = Convert.ToDateTime(item.StartDate.Year + "-" + item.StartDate.Month + "-" + day);

                    caseId = item.Case.Id;
                    id_report = item.Case.ReportId;
                    lpu = item.Case.MOCode;
                    smo = item.Case.SMOCode;
                   
                    s_sum = item.Sum;
                    // A fresh main-database worker and sank worker are opened and disposed for
                    // every item.
                    using (var dbw = new DbWorker(AmbDb.Current))
                    {
                        using (var sankWorker = new DbWorker(sank.Current))
                        {
                            // The cast to SqlCommand is needed for the Parameters.Add overload
                            // that takes a SqlDbType. It throws InvalidCastException if the sank
                            // worker creates any other command type.
                            var cmd = (System.Data.SqlClient.SqlCommand)sankWorker.CreateCommand();
                            cmd.CommandText = "sp_set_sank";
                            cmd.CommandType = System.Data.CommandType.StoredProcedure;
                            cmd.Parameters.Add("@usl_ok", System.Data.SqlDbType.Int).Value = usl_ok;
                            cmd.Parameters.Add("@id_report", System.Data.SqlDbType.Int).Value = id_report;
                            cmd.Parameters.Add("@date_report", System.Data.SqlDbType.DateTime).Value = date_report;
                            cmd.Parameters.Add("@mcod", System.Data.SqlDbType.Int).Value = lpu;
                            cmd.Parameters.Add("@smo", System.Data.SqlDbType.Int).Value = smo;
                            cmd.Parameters.Add("@idcase", System.Data.SqlDbType.Int).Value = caseId;
                            // The sanction and penalty amounts are passed as zero, and the item's
                            // Sum goes in as @sumv. @id_akt is NULL, which is the condition
                            // OutEKMP later uses to choose which rows it may delete.
                            cmd.Parameters.Add("@s_sum", System.Data.SqlDbType.Decimal).Value = 0;
                            cmd.Parameters.Add("@s_penalty", System.Data.SqlDbType.Decimal).Value = 0;
                            cmd.Parameters.Add("@s_tip", System.Data.SqlDbType.Int).Value = tip;
                            cmd.Parameters.Add("@s_osn", System.Data.SqlDbType.SmallInt).Value = 0;
                            cmd.Parameters.Add("@s_com", System.Data.SqlDbType.VarChar).Value = "";
                            cmd.Parameters.Add("@s_ist", System.Data.SqlDbType.TinyInt).Value = ist;
                            cmd.Parameters.Add("@id_akt", System.Data.SqlDbType.Int).Value = System.DBNull.Value;
                            cmd.Parameters.Add("@sumv", System.Data.SqlDbType.Decimal).Value = s_sum;
                            cmd.Parameters.Add("@param_group", System.Data.SqlDbType.Int).Value = 0;

                            // The sank row is written before the Cases flag. If the procedure
                            // throws, the flag and exp for this item stay unchanged.
                            cmd.ExecuteNonQuery();

                            var cmd1 = dbw.CreateCommand();
                            // tip is fixed at 3 here, so the update always runs. The flag is set
                            // to 0, and because the later checks test only for NULL, 0 counts as
                            // "set".
                            if (tip == 3)
                                cmd1.CommandText = string.Format(@"update Cases set SANK_EKMP={0}
                                                   where ID={1}", 0, caseId);
                            cmd1.ExecuteNonQuery();

                            int exp = 0;
                            bool t1 = false;
                            bool t2 = false;
                            bool t3 = false;

                            // All three flags are re-read after the update. This way exp also
                            // reflects MEK and MEE marks already on the row, not just the EKMP
                            // mark added here.
                            cmd1.CommandText = string.Format(@"select SANK_MEK,SANK_MEE,SANK_EKMP
                                                    from Cases
                                                    where ID={0}",
                                                    caseId);
                            var reader = cmd1.ExecuteReader();
                            while (reader.Read())
                            {
                                // Only nullness is recorded. If more than one row were returned,
                                // the last row read would win.
                                t1 = (reader[0] == System.DBNull.Value) ? false : true;
                                t2 = (reader[1] == System.DBNull.Value) ? false : true;
                                t3 = (reader[2] == System.DBNull.Value) ? false : true;
                            }
                            reader.Close();
                            // exp encodes the combination of set flags: MEE only = 1, EKMP only =
                            // 2, MEE+EKMP = 3, MEK only = 4, MEK+MEE = 5, MEK+EKMP = 6, all three
                            // = 7. With none set, it stays 0.
                            if (t1 == true)
                            {
                                if (t2 == false && t3 == false)
                                    exp = 4;
                                if (t2 == true && t3 == false)
                                    exp = 5;
                                if (t2 == false && t3 == true)
                                    exp = 6;
                                if (t2 == true && t3 == true)
                                    exp = 7;
                            }

                            if (t2 == true)
                            {
                                if (t1 == false && t3 == false)
                                    exp = 1;
                                if (t1 == true && t3 == false)
                                    exp = 5;
                                if (t1 == false && t3 == true)
                                    exp = 3;
                            }

                            if (t3 == true)
                            {
                                if (t2 == false && t1 == false)
                                    exp = 2;
                                if (t2 == true && t1 == false)
                                    exp = 3;
                                if (t2 == false && t1 == true)
                                    exp = 6;
                            }

                            // Stores the recomputed code, using the encoding described above, on
                            // the same case row.
                            cmd1.CommandText = string.Format(@"update Cases set exp={0}
                                                   where ID={1}",
                                                exp, caseId);

                            cmd1.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// After a Yes confirmation, removes each item's EKMP sanctions (S_TIP 3) that have no act.
        /// It clears SANK_EKMP only when no such sanctions remain, then rewrites exp.
        /// </summary>
        public void OutEKMP(IEnumerable<CaseRegistryView> items)
        {
            if (MessageBox.Show("Вы действительно хотите снять отметитки ЭКМП?", "", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
               
                int caseId;


                foreach (var item in items)
                {

                    string day = "";
                    if (item.StartDate.Month == 1 || item.StartDate.Month == 3 || item.StartDate.Month == 5 || item.StartDate.Month == 7 || item.StartDate.Month == 8 || item.StartDate.Month == 10 || item.StartDate.Month == 12)
                        day = "31";
                    if (item.StartDate.Month == 4 || item.StartDate.Month == 6 || item.StartDate.Month == 9 || item.StartDate.Month == 11)
                        day = "30";
                    if (item.StartDate.Month == 2)
                        if (DateTime.IsLeapYear(item.StartDate.Year))
                            day = "29";
                        else
                            day = "28";

                    caseId = item.Case.Id;

                    using (var dbw = new DbWorker(AmbDb.Current))
                    {
                        using (var sankWorker = new DbWorker(sank.Current))
                        {
                            var cmd = sankWorker.CreateCommand();
                            var cmd1 = dbw.CreateCommand();

                            // Deletes only rows with ID_AKT null. Sanction rows linked to an act
                            // are kept.
                            cmd.CommandText = string.Format(@"delete sank where IDCASE={0} and ID_AKT is null and USL_OK=4 and S_TIP=3", caseId);
                            cmd.ExecuteNonQuery();
                            // The count includes rows linked to an act. A case that still has any
                            // of them keeps its SANK_EKMP flag.
                            cmd.CommandText = string.Format(@"select count(*) from sank where IDCASE={0} and USL_OK=4 and S_TIP=3", caseId);
                            int count = Convert.ToInt32(cmd.ExecuteScalar());
                            if(count==0)
                            {
                                cmd1.CommandText = string.Format(@"update Cases set SANK_EKMP=NULL
                                                   where ID={0}", caseId);

                                cmd1.ExecuteNonQuery();
                            }
                            int exp = 0;
                            bool t1 = false;
                            bool t2 = false;
                            bool t3 = false;

                            cmd1.CommandText = string.Format(@"select SANK_MEK,SANK_MEE,SANK_EKMP
                                                    from Cases
                                                    where ID={0}",
                                                    caseId);
                            var reader = cmd1.ExecuteReader();
                            while (reader.Read())
                            {
                                t1 = (reader[0] == System.DBNull.Value) ? false : true;
                                t2 = (reader[1] == System.DBNull.Value) ? false : true;
                                t3 = (reader[2] == System.DBNull.Value) ? false : true;
                            }
                            reader.Close();
                            if (t1 == true)
                            {
                                if (t2 == false && t3 == false)
                                    exp = 4;
                                if (t2 == true && t3 == false)
                                    exp = 5;
                                if (t2 == false && t3 == true)
                                    exp = 6;
                                if (t2 == true && t3 == true)
                                    exp = 7;
                            }

                            if (t2 == true)
                            {
                                if (t1 == false && t3 == false)
                                    exp = 1;
                                if (t1 == true && t3 == false)
                                    exp = 5;
                                if (t1 == false && t3 == true)
                                    exp = 3;
                            }

                            if (t3 == true)
                            {
                                if (t2 == false && t1 == false)
                                    exp = 2;
                                if (t2 == true && t1 == false)
                                    exp = 3;
                                if (t2 == false && t1 == true)
                                    exp = 6;
                            }

                            // When no flag is set, exp is explicitly reset to 0. This is the same
                            // value it already held, so the stored code becomes 0.
                            if (t1 == false && t2 == false && t3 == false)
                                exp = 0;

                            cmd1.CommandText = string.Format(@"update Cases set exp={0}
                                                   where ID={1}",
                                                exp, caseId);

                            cmd1.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Identical in flow to ToEKMP but for MEE: s_tip is 2 and the flag set on Cases is
        /// SANK_MEE. The company-code rule for s_ist and the per-item report date are computed the
        /// same way.
        /// </summary>
        public void ToMEE(IEnumerable<CaseRegistryView> items)
        {
            if (MessageBox.Show("Вы действительно хотите отметить все записи на МЭЭ?", "", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                int caseId;
                int usl_ok = 4;
                int? id_report;
                DateTime date_report;
                int lpu;
                int? smo;
                int tip = 2;
                int ist = 0;
                decimal s_sum = 0;

                if (ProgramContext.Current.Company.Code == 45001 || ProgramContext.Current.Company.Code == 45002)
                    ist = 1;
                if (ProgramContext.Current.Company.Code == 45)
                    ist = 2;


                foreach (var item in items)
                {
                    string day="";
                    if (item.StartDate.Month == 1 || item.StartDate.Month == 3 || item.StartDate.Month == 5 || item.StartDate.Month == 7 || item.StartDate.Month == 8 || item.StartDate.Month == 10 || item.StartDate.Month == 12)
                        day = "31";
                    if (item.StartDate.Month == 4 || item.StartDate.Month == 6 || item.StartDate.Month == 9 || item.StartDate.Month == 11)
                        day = "30";
                    if (item.StartDate.Month == 2)
                        if (DateTime.IsLeapYear(item.StartDate.Year))
                            day = "29";
                        else
                            day = "28";
                    date_report = Convert.ToDateTime(item.StartDate.Year+"-"+item.StartDate.Month+"-"+day);
                    
                    caseId = item.Case.Id;
                    id_report = item.Case.ReportId;
                    lpu = item.Case.MOCode;
                    smo = item.Case.SMOCode;
                   
                    s_sum = item.Sum;
                    using (var dbw = new DbWorker(AmbDb.Current))
                    {
                       
                        using (var sankWorker = new DbWorker(sank.Current))
                        {
                            var cmd = (System.Data.SqlClient.SqlCommand)sankWorker.CreateCommand();
                            cmd.CommandText = "sp_set_sank";
                            cmd.CommandType = System.Data.CommandType.StoredProcedure;
                            cmd.Parameters.Add("@usl_ok", System.Data.SqlDbType.Int).Value = usl_ok;
                            cmd.Parameters.Add("@id_report", System.Data.SqlDbType.Int).Value = id_report;
                            cmd.Parameters.Add("@date_report", System.Data.SqlDbType.DateTime).Value = date_report;
                            cmd.Parameters.Add("@mcod", System.Data.SqlDbType.Int).Value = lpu;
                            cmd.Parameters.Add("@smo", System.Data.SqlDbType.Int).Value = smo;
                            cmd.Parameters.Add("@idcase", System.Data.SqlDbType.Int).Value = caseId;
                            cmd.Parameters.Add("@s_sum", System.Data.SqlDbType.Decimal).Value = 0;
                            cmd.Parameters.Add("@s_penalty", System.Data.SqlDbType.Decimal).Value = 0;
                            cmd.Parameters.Add("@s_tip", System.Data.SqlDbType.Int).Value = tip;
                            cmd.Parameters.Add("@s_osn", System.Data.SqlDbType.SmallInt).Value = 0;
                            cmd.Parameters.Add("@s_com", System.Data.SqlDbType.VarChar).Value = "";
                            cmd.Parameters.Add("@s_ist", System.Data.SqlDbType.TinyInt).Value = ist;
                            cmd.Parameters.Add("@id_akt", System.Data.SqlDbType.Int).Value = System.DBNull.Value;
                            cmd.Parameters.Add("@sumv", System.Data.SqlDbType.Decimal).Value = s_sum;
                            cmd.Parameters.Add("@param_group", System.Data.SqlDbType.Int).Value = 0;

                            cmd.ExecuteNonQuery();

                            var cmd1 = dbw.CreateCommand();
                            // tip is fixed at 2, so SANK_MEE is always set to 0, a non-null value
                            // that the flag checks below count as set.
                            if (tip == 2)
                                cmd1.CommandText = string.Format(@"update Cases set SANK_MEE={0}
                                                   where ID={1}", 0, caseId);
                            cmd1.ExecuteNonQuery();

                            int exp = 0;
                            bool t1 = false;
                            bool t2 = false;
                            bool t3 = false;

                            // Re-reading all flags lets an existing MEK or EKMP mark combine with
                            // the new MEE mark, for example giving 3 when EKMP was already
                            // present.
                            cmd1.CommandText = string.Format(@"select SANK_MEK,SANK_MEE,SANK_EKMP
                                                    from Cases
                                                    where ID={0}",
                                                    caseId);
                            var reader = cmd1.ExecuteReader();
                            while (reader.Read())
                            {
                                t1 = (reader[0] == System.DBNull.Value) ? false : true;
                                t2 = (reader[1] == System.DBNull.Value) ? false : true;
                                t3 = (reader[2] == System.DBNull.Value) ? false : true;
                            }
                            reader.Close();
                            if (t1 == true)
                            {
                                if (t2 == false && t3 == false)
                                    exp = 4;
                                if (t2 == true && t3 == false)
                                    exp = 5;
                                if (t2 == false && t3 == true)
                                    exp = 6;
                                if (t2 == true && t3 == true)
                                    exp = 7;
                            }

                            if (t2 == true)
                            {
                                if (t1 == false && t3 == false)
                                    exp = 1;
                                if (t1 == true && t3 == false)
                                    exp = 5;
                                if (t1 == false && t3 == true)
                                    exp = 3;
                            }

                            if (t3 == true)
                            {
                                if (t2 == false && t1 == false)
                                    exp = 2;
                                if (t2 == true && t1 == false)
                                    exp = 3;
                                if (t2 == false && t1 == true)
                                    exp = 6;
                            }

                            cmd1.CommandText = string.Format(@"update Cases set exp={0}
                                                   where ID={1}",
                                                exp, caseId);

                            cmd1.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of OutEKMP for MEE. It deletes each case's unattached S_TIP 2 sank rows, clears
        /// SANK_MEE only when no S_TIP 2 rows remain, and rewrites exp.
        /// </summary>
        public void OutMEE(IEnumerable<CaseRegistryView> items)
        {
            if (MessageBox.Show("Вы действительно хотите снять отметитки МЭЭ?", "", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                int caseId;


                foreach (var item in items)
                {

                    string day = "";
                    if (item.StartDate.Month == 1 || item.StartDate.Month == 3 || item.StartDate.Month == 5 || item.StartDate.Month == 7 || item.StartDate.Month == 8 || item.StartDate.Month == 10 || item.StartDate.Month == 12)
                        day = "31";
                    if (item.StartDate.Month == 4 || item.StartDate.Month == 6 || item.StartDate.Month == 9 || item.StartDate.Month == 11)
                        day = "30";
                    if (item.StartDate.Month == 2)
                        if (DateTime.IsLeapYear(item.StartDate.Year))
                            day = "29";
                        else
                            day = "28";
                    DateTime date_report = Convert.ToDateTime(item.StartDate.Year + "-" + item.StartDate.Month + "-" + day);

                    caseId = item.Case.Id;
                    int? id_report = item.Case.ReportId;
                    int lpu = item.Case.MOCode;
                    int? smo = item.Case.SMOCode;

                    using (var dbw = new DbWorker(AmbDb.Current))
                    {
                        using (var sankWorker = new DbWorker(sank.Current))
                        {
                            var cmd = sankWorker.CreateCommand();
                            var cmd1 = dbw.CreateCommand();

                            // Only sanctions with no act (ID_AKT null) are deleted. Rows linked to
                            // an act survive and keep the flag in place through the count below.
                            cmd.CommandText = string.Format(@"delete sank where IDCASE={0} and ID_AKT is null and USL_OK=4 and S_TIP=2", caseId);
                            cmd.ExecuteNonQuery();
                            cmd.CommandText = string.Format(@"select count(*) from sank where IDCASE={0} and USL_OK=4 and S_TIP=2", caseId);
                            // Zero remaining MEE sanctions is the only case in which SANK_MEE is
                            // set back to NULL.
                            int count = Convert.ToInt32(cmd.ExecuteScalar());
                            if (count == 0)
                            {
                                cmd1.CommandText = string.Format(@"update Cases set SANK_MEE=NULL
                                                   where ID={0}", caseId);

                                cmd1.ExecuteNonQuery();
                            }
                            int exp = 0;
                            bool t1 = false;
                            bool t2 = false;
                            bool t3 = false;

                            cmd1.CommandText = string.Format(@"select SANK_MEK,SANK_MEE,SANK_EKMP
                                                    from Cases
                                                    where ID={0}",
                                                    caseId);
                            var reader = cmd1.ExecuteReader();
                            while (reader.Read())
                            {
                                t1 = (reader[0] == System.DBNull.Value) ? false : true;
                                t2 = (reader[1] == System.DBNull.Value) ? false : true;
                                t3 = (reader[2] == System.DBNull.Value) ? false : true;
                            }
                            reader.Close();
                            if (t1 == true)
                            {
                                if (t2 == false && t3 == false)
                                    exp = 4;
                                if (t2 == true && t3 == false)
                                    exp = 5;
                                if (t2 == false && t3 == true)
                                    exp = 6;
                                if (t2 == true && t3 == true)
                                    exp = 7;
                            }

                            if (t2 == true)
                            {
                                if (t1 == false && t3 == false)
                                    exp = 1;
                                if (t1 == true && t3 == false)
                                    exp = 5;
                                if (t1 == false && t3 == true)
                                    exp = 3;
                            }

                            if (t3 == true)
                            {
                                if (t2 == false && t1 == false)
                                    exp = 2;
                                if (t2 == true && t1 == false)
                                    exp = 3;
                                if (t2 == false && t1 == true)
                                    exp = 6;
                            }

                            if (t1 == false && t2 == false && t3 == false)
                                exp = 0;

                            // The code written here is computed after the flag may have been
                            // cleared. Removing MEE from a case that also had MEK therefore
                            // changes exp from 5 to 4.
                            cmd1.CommandText = string.Format(@"update Cases set exp={0}
                                                   where ID={1}",
                                                exp, caseId);

                            cmd1.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

    }
}
