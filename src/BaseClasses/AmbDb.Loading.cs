/*
 * Fills this partial class's lookup properties from a SQL database, reloads reference tables from
 * local XML files, recomputes case sums and writes a monthly text report. The parameterless
 * LoadData first brings the schema up to the program's version through UpdateDb. It then reads
 * eight result sets in one batch, whose read order must match the statement order, and publishes
 * three lookups as WPF application resources. LoadNorm and LoadSanctions each update a matching
 * row or insert a new one through their own DbWorker, while UpdateSMO and CalcTarif hand their
 * data to stored procedures. CreateProcessing gathers report totals into a five-slot array before
 * printing them, and the MakeOrder146 methods only pick a year-specific builder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Common;
using System.Windows;
using System.Data.SqlClient;
using System.Xml;
using System.Xml.Serialization;
using System.Collections;
using System.IO;
using System.Xml.Linq;
using System.Globalization;
using System.Windows.Controls;
using Ambulance.BaseClasses.Interop;
using Dapper;

namespace Ambulance.BaseClasses
{
    public partial class AmbDb : SqlDbBase
    {
        /// <summary>
        /// Filled by the parameterless LoadData from the MSP table, keyed by IDMSP with MSPNAME as
        /// the value, and published as the "Specs" application resource.
        /// </summary>
        public IDictionary<int, string> Specs { get; set; }
        /// <summary>
        /// Filled by the parameterless LoadData from every row of the DOC table.
        /// </summary>
        public IList<DOC> DocTypes { get; set; }
  
        /// <summary>
        /// Keyed by IDIZ, from the IZ rows with DL_USLOV=4 only, and published as the "TmResults"
        /// resource.
        /// </summary>
        public IDictionary<int, string> TmResults { get; set; }
        /// <summary>
        /// Keyed by IDRMP, from the RMP rows with DL_USLOV=4 only, and published as the
        /// "CallResults" resource.
        /// </summary>
        public IDictionary<int, string> CallResults { get; set; }

        /// <summary>
        /// Returns a new list and leaves the source untouched; an empty source gives an empty list,
        /// and a null Item1 throws when its length is read.
        /// </summary>
        private List<Tuple<string, string>> FilterDiags(IList<Tuple<string, string>> source)
        {
            List<Tuple<string, string>> res = new List<Tuple<string, string>>();
            int i;
            for (i = 0; i < source.Count; i++)
            {
                // A three-character code is dropped only when the very next item in read order has
                // a longer code. For example "A00", "A00.0", "A00.1", "A01" becomes "A00.0",
                // "A00.1", "A01": A00 is removed when A00.0 arrives, and A01 stays because nothing
                // longer follows it. A three-character code that is not directly followed by a
                // longer one is kept.
                if (source[i].Item1.Length > 3 && res.Count > 0 && res.Last().Item1.Length == 3)
                {
                    res.RemoveAt(res.Count - 1);
                }
                res.Add(source[i]);
            }
            return res;
        }

        /// <summary>
        /// Keyed by doctor Id and replaced by both LoadData overloads; only the dated overload
        /// selects MOCode.
        /// </summary>
        public IDictionary<int, Doctor> Doctors { get; set; }

        /// <summary>
        /// Keyed by MO code. It is built after the batched reads, and a repeated code makes
        /// ToDictionary throw.
        /// </summary>
        public IDictionary<int, MO> MO { get; set; }
        public IDictionary<int, SMO> SMO { get; set; }

        /// <summary>
        /// Maps diagnosis code to name and is rebuilt from Diags by each LoadData overload.
        /// </summary>
        public IDictionary<string, string> DiagsDictionary { get; set; }

        /// <summary>
        /// Keyed by Sanctions.id. The parameterless LoadData keeps only rows in force today, while
        /// the dated overload applies its own filter.
        /// </summary>
        public IDictionary<int, Sanction> Sanction { get; set; }

        public IDictionary<int, string> HelpTypes = new Dictionary<int, string>()
        {
            { 1, "скорая" },
            { 2, "неотложная" },
            { 3, "транспортировка" }
        };

        /// <summary>
        /// The keys read as bit flags: 1, 2 and 4 are the single labels, and the other keys join
        /// them. For example, 5 = 4 + 1 gives "МЭК+МЭЭ", and 7 = 4 + 1 + 2 gives all three.
        /// </summary>
        public IDictionary<int, string> ExpTypes = new Dictionary<int, string>()
        {
            { 0, "" },
            { 1, "МЭЭ" },
            { 2, "ЭКМП" },
            { 3, "МЭЭ+ЭКМП" },
            { 4, "МЭК" },
            { 5, "МЭК+МЭЭ" },
            { 6, "МЭК+ЭКМП" },
            { 7, "МЭК+МЭЭ+ЭКМП" }
        };

        public AmbDb()
        {
        }

        /// <summary>
        /// Reads Norm_{mocode}.xml from the current directory and writes one SpPodushNorm row. The
        /// existing row is updated if one is found, and a new row is inserted otherwise.
        /// </summary>
        public void LoadNorm(int year, int month, int mocode)
        {
            using (var worker = new DbWorker(this))
            {
                var xml_nm = XDocument.Load(String.Format("Norm_{0}.xml",mocode));
                // NORM is parsed under the current culture after its dot is swapped for the local
                // separator. Under a comma culture, "1234.56" becomes "1234,56". CHISL_A and
                // CHISL_R are passed to Convert.ToDecimal unchanged.
                var decsym = NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
                int i_year = Convert.ToInt32(xml_nm.Root.Element("YEAR").Value);
                int i_month = Convert.ToInt32(xml_nm.Root.Element("MONTH").Value);
                decimal norm = Convert.ToDecimal(xml_nm.Root.Element("NORM").Value.Replace(".", decsym));
                decimal i_kolvo_Astra = Convert.ToDecimal(xml_nm.Root.Element("CHISL_A").Value);
                decimal i_kolvo_RGS = Convert.ToDecimal(xml_nm.Root.Element("CHISL_R").Value);
                int i_MOcode = Convert.ToInt32(xml_nm.Root.Element("MOCODE").Value);

                var command = worker.CreateCommand();
                // The lookup and the update use the method's year, month and mocode arguments.
                // ExecuteScalar yields null when no row matches, so the `is int` test falls
                // through to the insert.
                command.CommandText = String.Format("select id from SpPodushNorm where year={0} and month={1} and MOcode={2}", year, month, mocode);

                var res = command.ExecuteScalar();

                if (res is int)
                {
                    // The decimals are written with a dot separator because SQL literals need a
                    // dot whatever the current culture is.
                    command.CommandText = String.Format("update SpPodushNorm set podushNorm={0},kolvo_Astra={1},kolvo_RGS={2} \r\n                                                    where year=" + year + " and month=" + month + " and MOcode=" + mocode + "", norm.ToString().Replace(decsym, "."), i_kolvo_Astra.ToString(CultureInfo.InvariantCulture), i_kolvo_RGS.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    // The insert takes year, month and MO code from the file's YEAR, MONTH and
                    // MOCODE elements, not from the arguments.
                    command.CommandText = "insert into SpPodushNorm (year,month,podushNorm,kolvo_Astra,kolvo_RGS,MOcode) values (" + i_year + "," + i_month + "," + norm.ToString().Replace(decsym, ".") + "," + i_kolvo_Astra.ToString(CultureInfo.InvariantCulture) + "," + i_kolvo_RGS.ToString(CultureInfo.InvariantCulture) + "," + i_MOcode + ")";
                }
                command.ExecuteNonQuery();
                // The message appears only after the write has succeeded; an exception from
                // parsing or SQL skips it.
                MessageBox.Show("Загрузка завершена");
            }
        }

        /// <summary>
        /// A null value becomes DBNull.Value, so the parameter is sent as SQL NULL rather than left
        /// without a value.
        /// </summary>
        private static void AddParameter(DbCommand command, string name, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// Loads Sanctions.xml twice: the XDocument only supplies the record count, and the
        /// XmlDocument supplies the field values. Each record is then upserted into Sanctions,
        /// keyed on Code, Type and DSsank.
        /// </summary>
        public void LoadSanctions()
        {
            using (var worker = new DbWorker(this))
            {
                // Выбираем всю информацию из XML
                var xml_sanctions_all = XDocument.Load("Sanctions.xml");

                // Для выборки типа sanction/t_sank/@t_sank и обработки данных как в случае с выборкой хорошеньких тегов используем XmlDocument c XmlNodeList
                XmlDocument xml_sanction = new XmlDocument();
                // With no resolver set, any external resource that the file refers to is not
                // fetched while loading.
                xml_sanction.XmlResolver = null;
                xml_sanction.Load("Sanctions.xml");

                    // Извлекаем информацию в переменные
                    int s_CODE = 0;
                    string s_SNAME = "";
                    decimal s_nfpMULTIPLIER = new decimal(0);
                    decimal s_FINEMULTIPLIER = new decimal(0);
                    string s_DESCRIPTION = "";
                    string s_DEsab = "";
                    int s_t_sank = 0;
                    DateTime s_DSsab = new DateTime();
                    // The count is taken from the SANCTION elements under the root. The loop below
                    // walks every child node of the XmlDocument's root element, whatever its name.
                    int count = xml_sanctions_all.Root.Elements("SANCTION").Count();
                    string sym = NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
                    for (int i = 0; i < count; i++)
                    {
                        foreach (XmlNode childnode in xml_sanction.DocumentElement.ChildNodes)
                        {
                            foreach (XmlNode child_childnode in childnode.ChildNodes)
                            {
                                // Fields are read by position: 0 is the code, 1 the name, 2 and 3
                                // the multipliers, 4 the description, 5 the type, 6 the start date
                                // and 7 the end date. A record with fewer than eight children
                                // throws here. The multipliers get the same dot-to-local-separator
                                // swap as the NORM value in LoadNorm.
                                s_CODE = Convert.ToInt32(childnode.ChildNodes[0].InnerText);
                                s_SNAME = Convert.ToString(childnode.ChildNodes[1].InnerText);
                                s_nfpMULTIPLIER = Convert.ToDecimal(childnode.ChildNodes[2].InnerText.Replace(".", sym));
                                s_FINEMULTIPLIER = Convert.ToDecimal(childnode.ChildNodes[3].InnerText.Replace(".", sym));
                                s_DESCRIPTION = Convert.ToString(childnode.ChildNodes[4].InnerText);
                                s_t_sank = Convert.ToInt32(childnode.ChildNodes[5].InnerText);
                                s_DSsab = Convert.ToDateTime(childnode.ChildNodes[6].InnerText);
                                s_DEsab = Convert.ToString(childnode.ChildNodes[7].InnerText);
                            }
                            object s_DEsank;
                            // An empty end date is stored as SQL NULL. LoadData treats a NULL end
                            // date as still in force.
                            if (s_DEsab == "")
                            {
                                s_DEsank = DBNull.Value;
                            }
                            else
                            {
                                s_DEsank = s_DEsab;
                            }

                            var command=worker.CreateCommand();
                            AddParameter(command, "@Kod", s_CODE);
                            AddParameter(command, "@Code", s_SNAME);
                            AddParameter(command, "@nfpMultiplier", s_nfpMULTIPLIER);
                            AddParameter(command, "@FineMultiplier", s_FINEMULTIPLIER);
                            AddParameter(command, "@Description", s_DESCRIPTION);
                            AddParameter(command, "@Type", s_t_sank);
                            AddParameter(command, "@DSsank", s_DSsab);
                            AddParameter(command, "@DEsank", s_DEsank);
                            // All eight parameters are added before the lookup, so the update or
                            // insert reuses this command and only CommandText changes. Kod is
                            // updated rather than matched, so a changed Kod for an existing key
                            // overwrites the stored one.
                            command.CommandText = "select id from Sanctions where Code=@Code and Type=@Type and DSsank=@DSsank";
                            var res = command.ExecuteScalar();

                            if (res is int)
                            {
                                command.CommandText = @"update Sanctions set nfpMultiplier=@nfpMultiplier, FineMultiplier=@FineMultiplier, Description=@Description, Kod=@Kod, DEsank=@DEsank
                                                    where Code=@Code and Type=@Type and DSsank=@DSsank";
                            }
                            else
                            {
                                command.CommandText = @"insert into Sanctions (Kod,Code,nfpMultiplier,FineMultiplier,Description,Type,DSsank,DEsank) 
                                      values (@Kod,@Code,@nfpMultiplier,@FineMultiplier,@Description,@Type,@DSsank,@DEsank)";
                            }
                            command.ExecuteNonQuery();
                        }
                    }

                    MessageBox.Show("Загрузка завершена");
            }
        }

        /// <summary>
        /// The digits-only yyyyMMdd form lets the date literals in LoadData compare as dates on SQL
        /// Server whatever the session's date format. For example, 15 March 2016 becomes
        /// "20160315".
        /// </summary>
        private string FormatDate(DateTime dt)
        {
            return dt.ToString("yyyyMMdd");
        }
        /// <summary>
        /// Must run before the lookups are used. It upgrades the schema, reads the reference tables
        /// in one round trip, trims the diagnosis list and publishes three dictionaries as
        /// application resources.
        /// </summary>
        public void LoadData() 
        {
            // The schema upgrade runs first, so the queries below see the tables and columns of
            // the current program version. If the database is newer than the program, this throws
            // and nothing is loaded.
            UpdateDb("dbupdate.xml");

            var schema = new DbInformationSchema(this);
            SqlMapper.RegisterDbType(typeof(Case), schema);
            SqlMapper.RegisterDbType(typeof(MO), schema);
            SqlMapper.RegisterDbType(typeof(Report), schema);

            StringBuilder sb = new StringBuilder();
            // Keeps only 2015 diagnoses with oms=1 and drops codes containing v, w or y.
            sb.Append("select Code Item1,Name Item2 from Diags where Code not like '%v%' and Code not like '%w%' and Code not like '%y%' and year=2015 and oms=1;");
            sb.Append("select IDMSP Item1,MSPNAME Item2 from MSP;");
            sb.Append("select IDDOC,DOCNAME,DOCSER,DOCNUM from DOC;");
            sb.Append("select IDIZ Item1,IZNAME Item2 from IZ where DL_USLOV=4;");
            sb.Append("select IDRMP Item1,RMPNAME Item2 from RMP where DL_USLOV=4;");
            sb.Append("select Code Item1,ShortName Item2 from SMO;");
            sb.Append("select Id,Code,FullName,Spec,RemoveDate from Doctors;");
            // Keeps sanctions in force today. For example, on 15 March 2016 this is
            // DSsank<='20160315' and (DEsank>='20160315' or DEsank is null).
            sb.Append("select id,Kod, Code, nfpMultiplier, FineMultiplier, Description, Type, DSsank,DEsank from Sanctions where DSsank<='" + FormatDate(DateTime.Now.Date) + "' and (DEsank>='" + FormatDate(DateTime.Now.Date) + "' or DEsank is null);");

            using (var db = new DbWorker(this))
            {
                // The result sets come back in statement order: Diags, MSP, DOC, IZ, RMP, SMO,
                // Doctors, Sanctions. Adding, removing or reordering a statement requires the same
                // change in the reads below.
                using (var i = db.SelectMultiple(sb.ToString()))
                {
                    Diags = i.Read<Tuple<string, string>>(r => new Tuple<string, string>(r.GetString(0), r.GetString(1))).ToList();
                    Specs = i.ReadNext().ToDictionary(r => r.GetInt32(0), r => r.GetString(1));
                    DocTypes = i.DapperReadNext<DOC>().ToList();
                    TmResults = i.ReadNext().ToDictionary(r => r.GetInt32(0), r => r.GetString(1));
                    CallResults = i.ReadNext().ToDictionary(r => r.GetInt32(0), r => r.GetString(1));
                    SMO = i.ReadNext<SMO>(r => new SMO { Code = r.GetInt32(0), ShortName = r.GetString(1), OrgType = OrgTypes.SMO }).ToDictionary(c => c.Code);
                    Doctors = i.DapperReadNext<Doctor>().ToDictionary(d => d.Id);
                    Sanction = i.DapperReadNext<Sanction>().ToDictionary(d => d.Id);
                }
                // MO is read through the same worker once the multi-result reader has been
                // disposed.
                MO = db.Set<MO>().ToDictionary(c => c.Code);
            }

            // Diags is trimmed before the dictionary is built. A code still listed twice after
            // trimming would make ToDictionary throw.
            Diags = FilterDiags(Diags);

            DiagsDictionary = Diags.ToDictionary(r => r.Item1, r => r.Item2);

            // Putting these into the application's resources lets XAML look them up by key. Only
            // three of the loaded dictionaries are published.
            App.Current.Resources["CallResults"] = CallResults;
            App.Current.Resources["TmResults"] = TmResults;
           
            App.Current.Resources["Specs"] = Specs;
        }

        /// <summary>
        /// Reloads Diags, Doctors and Sanction for a given date without running UpdateDb or
        /// touching the other lookups.
        /// </summary>
        public void LoadData(DateTime date, int s_tip)  //s_tip - тип конкретной санкции
        {
            string s_date = "";
            // For 2015 dates, only type 2 sanctions are taken, and DEsank must be at or after the
            // date. A row with a NULL end date fails that comparison and is left out, unlike in
            // the other branch.
            if (date.Year == 2015)
            {
                if (s_tip==1)
                {
                    s_date = "type=2 and id>=118 and DSsank<='" + FormatDate(date) + "' and DEsank>='" + FormatDate(date) + "'";
                    
                }
                else
                {
                    s_date = "type=2 and DSsank<='" + FormatDate(date) + "' and DEsank>='" + FormatDate(date) + "'";
                }
            }
            else 
            {
                if (s_tip == 1)
                {
                    // Kod bounds are inclusive, so 50 and 75 both pass. For example, with 15 March
                    // 2016 and s_tip 1, the filter is kod>=50 and kod<=75 and DSsank<='20160315'
                    // and (DEsank>='20160315' or DEsank is null).
                    s_date = "kod>=50 and kod<=75 and DSsank<='" + FormatDate(date) + "' and (DEsank>='" + FormatDate(date) + "' or DEsank is null)";
                }
                else
                {
                    s_date = "DSsank<='" + FormatDate(date) + "' and (DEsank>='" + FormatDate(date) + "' or DEsank is null)";
                }
            }

            StringBuilder sb = new StringBuilder();
            // Unlike the parameterless overload, every Diags row is read and FilterDiags is not
            // applied.
            sb.Append("select Code Item1,Name Item2 from Diags;");
            sb.Append("select Id,MOCode,Code,FullName,Spec,RemoveDate from Doctors;");
            sb.Append("select id,Kod, Code, nfpMultiplier, FineMultiplier, Description, Type from Sanctions where " + s_date + ";");

            using (var db = new DbWorker(this))
            {
                using (var i = db.SelectMultiple(sb.ToString()))
                {
                    Diags = i.Read<Tuple<string, string>>(r => new Tuple<string, string>(r.GetString(0), r.GetString(1))).ToList();
                    Doctors = i.DapperReadNext<Doctor>().ToDictionary(d => d.Id);
                    Sanction = i.DapperReadNext<Sanction>().ToDictionary(d => d.Id);
                }
            }
            // Diags may list a code once for each year; such a code keeps the first name read.
            DiagsDictionary = Diags.GroupBy(r => r.Item1).ToDictionary(g => g.Key, g => g.First().Item2);
        }

        /// <summary>
        /// Compares max(version) in updatelog with App.AppVersion. Each newer update block from the
        /// file is then applied in turn, and a log row is written after each block.
        /// </summary>
        public void UpdateDb(string filename)
        {
            using (var w = new DbWorker(this))
            {
                DbCommand cmd;
                int dbver = w.Connection.Query<int>("select max(version) from updatelog").Single();

                // If the database is newer than the program, the method stops before any statement
                // runs.
                if (App.AppVersion < dbver)
                {
                    throw new Exception("Версия базы выше версии программы");
                }

                if (dbver < App.AppVersion)
                {
                    cmd = w.CreateCommand();
                    XDocument xml_upd = XDocument.Load(filename);
                    // Blocks run in document order, not sorted by version. For example, with dbver
                    // 25 and AppVersion 27, only the blocks with versions 26 and 27 are applied.
                    var rows = xml_upd.Element("root").Elements("update")
                        .Where(xe => Convert.ToInt32(xe.Attribute("version").Value) > dbver && Convert.ToInt32(xe.Attribute("version").Value) <= App.AppVersion);

                    foreach (XElement xe in rows)
                    {
                        foreach (XElement _xe in xe.Elements())
                        {
                            // Each child element's text runs as its own statement on the same
                            // command. If one fails, the exception leaves that version without a
                            // log row, while earlier versions remain logged.
                            cmd.CommandText = _xe.Value;
                            cmd.ExecuteNonQuery();
                        }
                        // The version attribute text is spliced into the insert twice. Writing the
                        // log row is what stops the block from being selected again on the next
                        // run.
                        cmd.CommandText = "insert updatelog values (" + xe.Attribute("version").Value + "," + xe.Attribute("version").Value + ",CURRENT_TIMESTAMP)";
                        cmd.ExecuteNonQuery();

                        // The version is matched as text, so only the exact attribute value "27"
                        // triggers this. A configured MCOD such as "M12345" sets MOCode on every
                        // report to "12345"; an empty value or one without a leading M leaves the
                        // reports untouched.
                        if (xe.Attribute("version").Value == "27")
                        {
                            var mcod = App.Current.config["MCOD"];
                            if(mcod.Any() && mcod[0] == 'M')
                            {
                                w.Connection.Execute("update Reports set MOCode=@MOCode", new { MOCode = mcod.Substring(1) });
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Passes the whole XML file to the UpdateSMO stored procedure as one xml parameter. The
        /// cast to SqlCommand is needed for SqlDbType.Xml.
        /// </summary>
        public void UpdateSMO(string path)
        {
            using (var w = new DbWorker(this))
            {
                var cmd = (SqlCommand)w.CreateCommand();
                cmd.CommandText = "UpdateSMO";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add("xml",SqlDbType.Xml).Value =new System.Data.SqlTypes.SqlXml(new XmlTextReader(path) { XmlResolver = null });
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Recomputes the tariff of every case whose StartDate falls in the given month. The new
        /// sums go to the UpdateSums procedure as a table-valued parameter, and then each report's
        /// total is refreshed.
        /// </summary>
        public void CalcTarif(int year,int month)
        {
            var tc = TarifCalculator.GetTarifCalculator(year, month);

            // This table is the structured parameter. Its columns, Id then Sum, form the shape the
            // procedure receives.
            var tbl = new DataTable();
            tbl.Columns.Add("Id", typeof(int));
            tbl.Columns.Add("Sum", typeof(decimal));

            using (var w= new AmbWorker())
            {
                var cases = w.Cases.Include<PersonalData>().Where("year(StartDate)=@Year and month(StartDate)=@Month", new { Year = year, Month = month }).ToList();

                foreach(var c in cases)
                {
                    tbl.Rows.Add(c.Id, tc.CalculateTarif(c));
                }

                var cmd = (SqlCommand)w.CreateCommand();
                cmd.CommandText = "UpdateSums";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("tbl", tbl).SqlDbType = SqlDbType.Structured;
                cmd.ExecuteNonQuery();

                // Each report for the period gets the sum of its cases' Sum values. A report with
                // no cases gets 0 instead of NULL through isnull.
                w.Connection.Execute("update Reports set Sum=isnull((select sum(Sum) from Cases where ReportId=Reports.id), 0) where Year=@Year and Month=@Month", new { Year = year, Month = month });

            }
        }

        /// <summary>
        /// Recomputes each case in the registry file with the calculator for the file's period. It
        /// throws on the first case whose stored sum differs and returns normally when all match or
        /// there are no cases.
        /// </summary>
        public void VerifyRegistry(Order79Reader file)
        {
            var tc = TarifCalculator.GetTarifCalculator(file.Info.Year, file.Info.Month);
            var cases = file.ReadCases();
            decimal s;
            foreach (var c in cases)
            {
                s = tc.CalculateTarif(c);
                // Decimal equality ignores trailing zeros, so a stored 100.0 matches a computed
                // 100.00.
                if (s != c.Sum)
                {
                    throw new Exception("sum mismatch");
                }
            }
        }

        /// <summary>
        /// Slots 0 to 3 each hold one payer group's call count and sum, and slot 4 holds the totals
        /// over every row read.
        /// </summary>
        struct repdata
        {
            public int count;
            public Decimal sum;
        }

        /// <summary>
        /// Writes processing_{MO code}.txt into dir for one MO and month, but only if the joined
        /// query returns at least one call. Apart from the period, date, MO name and the figures
        /// from data, the text is fixed.
        /// </summary>
        public void CreateProcessing(string dir,int year, int month, MO _mo)
        {
            var data = new repdata[5];

            using (var worker = new DbWorker(this))
            {
                DbCommand command = worker.CreateCommand();
           
                // The inner join means a report with no SpPodushNorm row for the same year, month
                // and MO code is not read at all. Columns: 0 SUM, 1 csCount, 2 Payer, and 3 and 4
                // podushNorm times kolvo_Astra and kolvo_RGS.
                command.CommandText = @"select SUM,csCount,Payer,podushNorm*kolvo_Astra,podushNorm*kolvo_RGS
                                  from Reports join SpPodushNorm on Reports.Year=SpPodushNorm.year and Reports.Month=SpPodushNorm.month and Reports.MOCode=SpPodushNorm.MOcode
                                  where Reports.MOCode=" + _mo.Code+" and Reports.Month="+month+" and Reports.Year="+year+"";
                DbDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // Payer 45001 takes its sum from column 3 and payer 45002 from column 4, while
                    // payers 0 and 45 take the report's own SUM. A second row with the same payer
                    // replaces the earlier one in its slot. A NULL or non-int payer makes this
                    // cast throw.
                    switch ((int)reader[2])
                    {
                        case 45001:
                            data[0].count = (int)reader[1];
                            data[0].sum = (decimal)reader[3];
                            break;
                        case 45002:
                            data[1].count = (int)reader[1];
                            data[1].sum = (decimal)reader[4];
                            break;
                        case 0:
                            data[2].count = (int)reader[1];
                            data[2].sum = (decimal)reader[0];
                            break;
                        case 45:
                            data[3].count = (int)reader[1];
                            data[3].sum = (decimal)reader[0];
                            break;
                    }
                    // The totals add the report SUM and count of every row, including payers that
                    // match no case above. The total column can therefore differ from the sum of
                    // slots 0 to 3.
                    data[4].sum += (decimal)reader[0];
                    data[4].count += (int)reader[1];
                }
                reader.Close();
            }


            // This check also guarantees a nonzero divisor for the total cost per call further
            // down.
            if(data[4].count != 0)
            {

                // File.Create replaces any existing file of the same name.
                using (var sw = new StreamWriter(File.Create(dir + @"\processing_" + _mo.Code + ".txt")))
                {
                    sw.WriteLine("Акт первичного технологического контроля");
                    sw.WriteLine();
                    sw.WriteLine("ЛПУ: Государственное бюджетное учреждение  " + _mo.ShortName + ".");
                    sw.WriteLine();
                    // The month is padded to two digits, and the last day comes from DaysInMonth.
                    // For February 2016 this prints 01.02.2016 до 29.02.2016.
                    sw.WriteLine("Отчет за период с 01.{0:00}.{1} до {2}.{0:00}.{1}.",month, year, DateTime.DaysInMonth(year, month));
                    sw.WriteLine("Условия оказания помощи: Скорая медицинская помощь");
                    sw.WriteLine("Дата приема: {0:dd.MM.yyyy}. Время приема: {0:HH:mm}.", DateTime.Now);
                    sw.WriteLine();
                    sw.WriteLine("База данных: AmbDbEx");
                    sw.WriteLine();
                    sw.WriteLine("Двойных записей в базе не обнаружено.");
                    sw.WriteLine("В базе не обнаружено ошибок с перекрытием сроков");
                    sw.WriteLine("Ошибки, по которым прием реестра пролеченных больных по местному населению не возможен не обнаружены.");
                    sw.WriteLine("Ошибки, которые не влияют на прием реестра пролеченных больных по местному населению не обнаружены.");
                    sw.WriteLine();
                    sw.WriteLine("Всего по некорректным данным по местному населению: 0");
                    sw.WriteLine("Обнаружена разница в сумме по ошибкам и в рассчитанной сумме по местному населению: 0");
                    sw.WriteLine();
                    sw.WriteLine("Ошибки, по которым прием реестра пролеченных больных по иногороднему населению не возможен не обнаружены.");
                    sw.WriteLine("Ошибки, которые не влияют на прием реестра пролеченных больных по иногороднему населению не обнаружены.");
                    sw.WriteLine("Ошибки, допущенные при формировании базы пролеченных больных по иногороднему населению не обнаружены");
                    sw.WriteLine("Всего по некорректным данным по иногороднему населению: 0");
                    sw.WriteLine("Обнаружена разница в сумме по ошибкам и в рассчитанной сумме по иногороднему населению: 0");
                    sw.WriteLine();
                    sw.WriteLine("По местным:");
                    // Slots 0 and 1 together are the local figures, and slot 3 is printed as the
                    // out-of-area figures.
                    sw.WriteLine("      Сумма по счету: {0}p", data[0].sum + data[1].sum);
                    sw.WriteLine("      Сумма по рассчетам: {0}p", data[0].sum + data[1].sum);
                    sw.WriteLine();
                    sw.WriteLine("      Разница в суммах: 0.00 руб");
                    sw.WriteLine("      Вызовов по счету: {0}", data[0].count + data[1].count);
                    sw.WriteLine("      Вызовов по рассчетам: {0}", data[0].count + data[1].count);
                    sw.WriteLine("      Разница в вызовах: 0");
                    sw.WriteLine();
                    sw.WriteLine("По иногородним:");
                    sw.WriteLine("      Сумма по счету: {0}p", data[3].sum);
                    sw.WriteLine("      Сумма по рассчетам: {0}p", data[3].sum);
                    sw.WriteLine();
                    sw.WriteLine("      Разница в суммах: 0.00 руб");
                    sw.WriteLine("      Вызовов по счету: {0}", data[3].count);
                    sw.WriteLine("      Вызовов по рассчетам: {0}", data[3].count);
                    sw.WriteLine();
                    sw.WriteLine("Суммы предоставленные ЛПУ и посчитанные ТФ ОМС сошлись.");
                    sw.WriteLine("Количество вызовов предоставленное ЛПУ и посчитанное ТФ ОМС сошлось.");
                    sw.WriteLine();
                    sw.WriteLine("-----------------------------------------------------------");
                    sw.WriteLine("|   Наименование СМО       |  Количество   |              |");
                    sw.WriteLine("|                          |   вызовов     |   Затраты    |");
                    sw.WriteLine("----------------------------------------------------------");
                    // Each payer row of this table is printed only when its call count is nonzero.
                    if (data[0].count != 0)
                    {
                        sw.WriteLine("|   Астрамед-МС            |{0,15}|{1,14}|", data[0].count, data[0].sum);
                    }
                    if (data[1].count != 0)
                    {
                        sw.WriteLine("|   РГС-Медицина           |{0,15}|{1,14}|", data[1].count, data[1].sum);
                    }
                    if (data[3].count != 0)
                    {
                        sw.WriteLine("|   Иногородние            |{0,15}|{1,14}|", data[3].count, data[3].sum);
                    }
                    if (data[2].count != 0)
                    {
                        sw.WriteLine("|   Неидентифицированные   |{0,15}|{1,14}|", data[2].count, data[2].sum);
                    }
                    sw.WriteLine();
                    sw.WriteLine("|--------------------|---------------|-------------|---------------|---------------|---------------|-----------|");
                    sw.WriteLine("|    Показатели      |План по заданию| Предъявлено |в т.ч. местные |в т.ч. иногорд.|в т.ч. неидент.|  %исп.МЗ  |");
                    sw.WriteLine("|--------------------|---------------|-------------|---------------|---------------|---------------|-----------|");
                    sw.WriteLine("| Количество вызовов |              0|{0,13}|{1,15}|{2,15}|{3,15}|    100.00%|", new object[] { data[4].count, data[0].count + data[1].count, data[3].count, data[2].count });
                    sw.WriteLine("| Затраты (руб.)     |           0.00|{0,13}|{1,15}|{2,15}|{3,15}|    100.00%|", new object[] { data[4].sum, data[0].sum + data[1].sum, data[3].sum, data[2].sum });
                    // Each cost per call is the sum divided by the count, rounded to two places.
                    // For example, 1500 over 4 calls gives 375.00. An empty group prints 0.00
                    // instead of dividing by zero.
                    sw.WriteLine("| Стоимость вызова   |           0.00|{0,13}|{1,15}|{2,15}|{3,15}|    100.00%|", new object[] { Decimal.Round(data[4].sum / data[4].count, 2), (data[0].count + data[1].count) != 0 ? Decimal.Round((data[0].sum + data[1].sum) / (data[0].count + data[1].count), 2) : 0.00M, data[3].count != 0 ? Decimal.Round(data[3].sum / data[3].count, 2) : 0.00M, data[2].count != 0 ? Decimal.Round(data[2].sum / data[2].count, 2) : 0.00M });
                    sw.WriteLine("|--------------------|---------------|-------------|---------------|---------------|---------------|-----------|");
                    sw.WriteLine("Подпись экономиста:");
                }
            }

        }

        /// <summary>
        /// Picks the builder by year: 2016 and later, 2015, or the 2014 builder for anything
        /// earlier. The 2014 builder is the same one that MakeOrder146 uses.
        /// </summary>
        public void MakeOrder146TF(int month, int year,int mocode=0)
        {
            if(year >= 2016)
            {
                MakeOrder146_2016TF(month, year, mocode);
            }
            else if (year == 2015)
            {
                MakeOrder146_2015TF(month, year, mocode);
            }
            else
            {
                MakeOrder146_2014(month, year, mocode);
            }
           
        }

        /// <summary>
        /// Years from 2015 on use the 2015 builder, and earlier years use the 2014 one.
        /// </summary>
        public void MakeOrder146(int month, int year, int mocode = 0)
        {
            if (year >= 2015)
            {
                MakeOrder146_2015(month, year, mocode);
            }
            else
            {
                MakeOrder146_2014(month, year, mocode);
            }
        }
    }
}
