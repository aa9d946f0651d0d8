/*
 * Builds and reads exchange archives. Order79Info parses a file name into source, target, period
 * and sequence number, or generates a new name using a per-agent counter stored in the Interop
 * table. Order79Writer creates a header document (ZL_LIST) and a personal-data document
 * (PERS_LIST), then appends one PERS and one ZAP record per case. On Write it fills the account
 * totals and streams every registered entry into a zip. Callers construct the writer, add cases
 * and any extra entries, set the number and comment, then call Write.
 */
namespace Ambulance.BaseClasses.Interop {
	using System;
	using System.Collections.Generic;
	using System.Data.SqlTypes;
	using System.Data.Common;
	using System.Linq;
	using System.Linq.Expressions;
	using System.Xml.Schema;
	using Dapper;
	using System.Xml.Linq;
	using System.IO;
	using System.Xml.Serialization;
	using System.Text;
	using SocialExplorer.IO.FastDBF;
	using ICSharpCode.SharpZipLib.Zip;
	using System.Text.RegularExpressions;
	using NPOI.HSSF.UserModel;
	using NPOI.SS.UserModel;
	using NPOI.HSSF.Util;

	public class Order79Info {

		/// <summary>
		/// Index 0 prefixes the main file name, and index 1 prefixes the personal-data file name.
		/// </summary>
		private static char[] _namePrefixes = { 'H', 'L' };
		/// <summary>
		/// Maps an organisation type to the letter used in names, which ParseCompany reads back;
		/// any type outside this map throws KeyNotFoundException wherever it is looked up.
		/// </summary>
		private static Dictionary<OrgTypes, char> _orgPrefixes;
		/// <summary>
		/// Groups: 1 source, 2 target, 3 year, 4 month, 5 sequence number; e.g.
		/// "HM000001S00002_24037" gives year 2024, month 03, number 7.
		/// </summary>
		private static Regex pattern = new Regex(@"H(M\d{6}|S\d{5}|T\d{2})(M\d{6}|S\d{5}|T\d{2})_(\d{2})(\d{2})(\d+)");

		/// <summary>
		/// Set only by GenUnprefixed, so it stays null on instances built from a file name.
		/// </summary>
		private string _unprefixedName;
		private int _interopNum;
		private int _year;
		private int _month;

		private OMSCompany _source;
		private OMSCompany _target;

		public int InteropNum {
			get { return this._interopNum; }
		}

		public OMSCompany Target {
			get { return this._target; }
		}

		public OMSCompany Source {
			get { return this._source; }
		}

		public int Year {
			get { return this._year; }
		}

		public int Month {
			get { return this._month; }
		}

		static Order79Info() {
			_orgPrefixes = new Dictionary<OrgTypes, char>();
			_orgPrefixes.Add(OrgTypes.MO, 'M');
			_orgPrefixes.Add(OrgTypes.SMO, 'S');
			_orgPrefixes.Add(OrgTypes.TFOMS, 'T');
		}

		/// <summary>
		/// Returns the type letter followed by the company's formatted code, the same form
		/// GenUnprefixed writes for each party.
		/// </summary>
		public static string GetPrefixedCode(OMSCompany company) {
			return _orgPrefixes[company.OrgType] + company.FormattedCode;
		}

		/// <summary>
		/// The first character selects the registry and the rest is parsed as an integer code, so
		/// "S00002" looks up SMO 2. A T code ignores its number and returns the single TFOMS, and
		/// any other letter gives null.
		/// </summary>
		internal static OMSCompany ParseCompany(string s) {
			var t = s[0];
			var code = Convert.ToInt32(s.Substring(1));

			switch (t) {
				case 'M':
					return AmbDb.Current.MO[code];

				case 'S':
					return AmbDb.Current.SMO[code];

				case 'T':
					return TFOMS.Current;

				default:
					return null;
			}
		}

		// H(M\d{6}|S\d{5}|T\d{2})(M\d{6}|S\d{5}|T\d{2})_(\d{2})(\d{2})(\d+)
		public Order79Info(string fileName) {
			// Regex.Match is unanchored, so a path or extension around the name is tolerated; a
			// name with no match throws ArgumentException.
			var m = pattern.Match(fileName);

			if (!m.Success) {
				throw new ArgumentException("Имя файла не соотвествует шаблону");
			}

			this._source = ParseCompany(m.Groups[1].Value);
			this._target = ParseCompany(m.Groups[2].Value);
			// The two-digit year is read as 20xx (24 becomes 2024), and the sequence group takes
			// all remaining digits.
			this._year = int.Parse(m.Groups[3].Value) + 2000;
			this._month = int.Parse(m.Groups[4].Value);
			this._interopNum = int.Parse(m.Groups[5].Value);
		}

		/// <summary>
		/// Used when writing; the sequence number comes from the database, so this constructor
		/// needs a working AmbWorker connection.
		/// </summary>
		public Order79Info(int month, int year, OMSCompany source, OMSCompany target) {
			this._month = month;
			this._year = year;
			this._source = source;
			this._target = target;
			this.GenUnprefixed();
		}

		/// <summary>
		/// Counts a written archive for its agent and period: raises num, or starts the row at 1.
		/// </summary>
		public const string CountWrittenSql = @"if exists (select * from Interop where agent=@agent and month=@Month and year=@Year)
                                    update Interop set num=num+1 where agent=@agent and month=@Month and year=@Year
                                else
                                    insert Interop (agent,month,year,num) values (@agent,@month,@year,1)";

		private void GenUnprefixed() {
			// Reads the stored count for the target agent and period. With no row, SingleOrDefault
			// yields 0, so the first archive gets 1; duplicate rows make it throw. CountWrittenSql
			// increments this same row.
			const string query = "select num from Interop where agent=@agent and month=@month and year=@year";

			using (var db = new AmbWorker()) {
				var num = db.Connection.Query<int>(query, new { agent = this._target.Code, year = this.Year, month = this.Month }).SingleOrDefault();
				this._interopNum = num + 1;
			}

			// For current company codes 45, 45001 and 45002 the target is written before the
			// source; every other company puts the source first.
			if (ProgramContext.Current.Company.Code == 45 || ProgramContext.Current.Company.Code == 45001 || ProgramContext.Current.Company.Code == 45002) {
				StringBuilder builder = new StringBuilder();
				builder.Append(_orgPrefixes[this._target.OrgType]);
				builder.Append(this._target.FormattedCode);
				builder.Append(_orgPrefixes[this._source.OrgType]);
				builder.Append(this._source.FormattedCode);
				builder.Append('_');
				String year = this._year.ToString();
				// Appends the last two year digits, the zero-padded month and the unpadded number,
				// so 2024, month 3, number 7 give "_24037".
				builder.Append(year.Substring(year.Length - 2));
				builder.AppendFormat("{0:00}", this._month);
				builder.Append(this._interopNum);
				this._unprefixedName = builder.ToString();
			} else {
				StringBuilder builder = new StringBuilder();
				builder.Append(_orgPrefixes[this._source.OrgType]);
				builder.Append(this._source.FormattedCode);
				builder.Append(_orgPrefixes[this._target.OrgType]);
				builder.Append(this._target.FormattedCode);
				builder.Append('_');
				String year = this._year.ToString();
				builder.Append(year.Substring(year.Length - 2));
				builder.AppendFormat("{0:00}", this._month);
				builder.Append(this._interopNum);
				this._unprefixedName = builder.ToString();
			}
		}

		/// <summary>
		/// The main name is H plus the generated name; the personal-data name differs only by its L
		/// prefix.
		/// </summary>
		public string GetMainFileName() {
			return _namePrefixes[0] + this._unprefixedName;
		}

		public string GetPersonalDataFileName() {
			return _namePrefixes[1] + this._unprefixedName;
		}
	}

	public class Order79Writer {

		/// <summary>
		/// Pairs an entry's content with the delegate that writes it into the zip.
		/// </summary>
		private class EntryInfo {
			public object Data;
			public Action<Stream, object> Serializer;
		}

		private readonly Order79Info _info;
		private XDocument _hDoc;
		private XDocument _pDoc;
		private Decimal _sum;
		private Decimal _sumMEK;
		private Decimal _sumMEE;
		private Decimal _sumEKMP;
		/// <summary>
		/// Archive entries are keyed by file name, and Add throws on a duplicate name.
		/// </summary>
		private Dictionary<string, EntryInfo> _entries;

		public Order79Info Info {
			get { return this._info; }
		}

		public Order79Writer(int year, int month, OMSCompany source, OMSCompany target, int interopNum) {
			this._info = new Order79Info(month, year, source, target);

			// Both documents declare windows-1251, which XDocument.Save uses as the output
			// encoding.
			this._hDoc = new XDocument(
				new XDeclaration("1.0", "windows-1251", "yes")
			);
			this._pDoc = new XDocument(
				new XDeclaration("1.0", "windows-1251", "yes")
			);

			this._entries = new Dictionary<string, EntryInfo>();
			// The two documents are registered by reference, so cases added later still reach the
			// archive.
			this.AddEntry(_info.GetMainFileName() + ".xml", _hDoc, XDocumentSerializer);
			this.AddEntry(_info.GetPersonalDataFileName() + ".xml", _pDoc, XDocumentSerializer);
			this.WriteHeader(source.Code);
		}

		/// <summary>
		/// The empty NSCHET, SUMMAV, SUMMAP and sanction elements are placeholders filled later by
		/// SetNumber and Write; COMENTS starts as 0 until SetComment runs.
		/// </summary>
		private void WriteHeader(int source) {
			this._hDoc.Add(
				new XElement(
					"ZL_LIST",
					new XElement(
						"ZGLV",
						new XElement("VERSION", "1.0"),
						new XElement("DATA", this.FormatDate(DateTime.Now)),
						new XElement("FILENAME", this._info.GetMainFileName())
					),
					new XElement(
						"SCHET",
						new XElement("CODE_MO", source),
						new XElement("YEAR", this._info.Year),
						new XElement("MONTH", this._info.Month),
						new XElement("NSCHET"),
						new XElement("DSCHET", this.FormatDate(DateTime.Now)),
						new XElement("PLAT", this._info.Target.Code),
						new XElement("SUMMAV"),
						new XElement("COMENTS", 0),
						new XElement("SUMMAP"),
						new XElement("SANK_MEK"),
						new XElement("SANK_MEE"),
						new XElement("SANK_EKMP")
					)
				)
			);
			// FILENAME1 links the personal-data document to its main document by name.
			this._pDoc.Add(
				new XElement(
					"PERS_LIST",
					new XElement(
						"ZGLV",
						new XElement("VERSION", "1.0"),
						new XElement("DATA", this.FormatDate(DateTime.Now)),
						new XElement("FILENAME", this._info.GetPersonalDataFileName()),
						new XElement("FILENAME1", this._info.GetMainFileName())
					)
				)
			);
		}

		private string FormatDate(DateTime dt) {
			return dt.ToString("yyyy-MM-dd");
		}

		/// <summary>
		/// Without a serializer, the data is written as its ToString text.
		/// </summary>
		public void AddEntry(string entryName, object entryData, Action<Stream, object> serializer = null) {
			if (serializer == null) {
				serializer = DefaultSerializer;
			}
			this._entries.Add(entryName, new EntryInfo() { Data = entryData, Serializer = serializer });
		}

		/// <summary>
		/// The writer is flushed but not disposed, because disposing a StreamWriter would also
		/// close the zip stream beneath it; StreamWriter writes UTF-8 by default.
		/// </summary>
		private static Action<Stream, object> DefaultSerializer = (s, o) => {
			var writer = new StreamWriter(s);
			writer.Write(o);
			writer.Flush();
		};

		/// <summary>
		/// Because of the as cast, data that is not an XDocument fails with NullReferenceException;
		/// ExcelDocumentSerializer behaves the same way for non-POIDocument data.
		/// </summary>
		public static Action<Stream, object> XDocumentSerializer = (s, o) => {
			(o as XDocument).Save(s, SaveOptions.DisableFormatting);
		};

		public static Action<Stream, object> ExcelDocumentSerializer = (s, o) => {
			(o as NPOI.POIDocument).Write(s);
		};

		/// <summary>
		/// Totals accumulate across calls and reach SCHET only in Write. Each case adds a PERS
		/// record to the personal document and a ZAP record to the main one, linked by an ID_PAC
		/// equal to the case Id.
		/// </summary>
		public void AddCases(IEnumerable<Case> cases) {
			foreach (var c in cases) {
				this._sum += c.Sum;
				this._sumMEK += Convert.ToDecimal(c.SANK_MEK);
				this._sumMEE += Convert.ToDecimal(c.SANK_MEE);
				this._sumEKMP += Convert.ToDecimal(c.SANK_EKMP);

				String[] docSeries_Number = { "", "" };
				String[] polisSeries_Number = { "", "" };

				if (c.PersonalData.DocSN != null) {
					// Document is stored as "series|number" and the policy as "series number"; a
					// value without the separator is a number with an empty series.
					docSeries_Number = c.PersonalData.DocSN.Contains("|") ? c.PersonalData.DocSN.Split('|') : new[] { "", c.PersonalData.DocSN };
				}
				// For example, "AB 123" gives series AB and number 123; extra separators produce
				// more parts, and only the first two are used.
				if (c.PersonalData.PolSN != null) {
					polisSeries_Number = c.PersonalData.PolSN.Contains(" ") ? c.PersonalData.PolSN.Split(' ') : new[] { "", c.PersonalData.PolSN };
				}

				this._pDoc.Root.Add(
					new XElement("PERS",
						new XElement("ID_PAC", c.Id),
						new XElement("FAM", c.PersonalData.LastName),
						new XElement("IM", c.PersonalData.FirstName),
						new XElement("OT", c.PersonalData.SecondName),
						new XElement("W", c.PersonalData.IsMale ? 1 : 2),
						new XElement("DR", c.PersonalData.BirthDate.HasValue ? this.FormatDate(c.PersonalData.BirthDate.Value) : ""),

						new XElement("DOCTYPE", c.PersonalData.DocId),
						new XElement("DOCSER", docSeries_Number[0]),
						new XElement("DOCNUM", docSeries_Number[1])
					)
				);

				// Set when any sanction row is written, which switches the case to fully
				// sanctioned below.
				int hasDetail = 0;
				var sankIt = new XElement("SANK_IT");

				var zap = new XElement("ZAP",
					new XElement("N_ZAP", ""),
					new XElement("PR_NOV", Convert.ToInt32(c.prNov)),
					new XElement("PACIENT",
						new XElement("ID_PAC", c.Id),
						new XElement("VPOLIS", ""),
						new XElement("SPOLIS", polisSeries_Number[0]),
						new XElement("NPOLIS", polisSeries_Number[1]),
						new XElement("SMO", c.SMOCode.HasValue ? c.SMOCode.ToString() : ""),
						new XElement("SMO_OGRN", ""),
						new XElement("SMO_OK", "")
					),
					new XElement("SLUCH",
						new XElement("IDCASE", c.Id),
						new XElement("USL_OK", 4),
						new XElement("VIDPOM", 2),
						new XElement("EXTR", 2), // bolnica=1/neotl=2
						new XElement("PROFIL", 84),
						new XElement("NHISTORY", c.HistoryNumber),
						new XElement("DATE_1", this.FormatDate(c.StartDate)),
						new XElement("DATE_2", c.StartDate.ToString("HH:mm:ss")),
						new XElement("DS1", (c.DiagCode ?? "")), // код MKB-10
						new XElement("RSLT", c.IDRMP), // IDRMP
						new XElement("ISHOD", c.IDIZ), // IDIZ
						new XElement("PRVS", c.Doctor.Spec),
						new XElement("IDDOKT", c.Doctor.Code),
						new XElement("IDSP", 15),
						new XElement("ED_COL", 1),
						new XElement("SUMV", c.Sum),
						new XElement("OPLATA", 1), // 1,2,3,4
						new XElement("SUMP", c.Sum),
						sankIt,
						new XElement("HTYPE", c.HType), // id типа карты (1-амб, 2-скорая, ...)
						new XElement("NHISTORYEX", c.AdHistoryNumber), // доп. номер истории
						new XElement("INPUTDATE", c.InputDate.ToString("dd.MM.yyyy HH:mm:ss")), // дата ввода в БД
						new XElement("ARRIVALDATE", c.ArrivalDate.HasValue ? c.ArrivalDate.Value.ToString("dd.MM.yyyy HH:mm:ss") : ""), // дата выезда бригады
						new XElement("ENDDATE", c.EndDate.HasValue ? c.EndDate.Value.ToString("dd.MM.yyyy HH:mm:ss") : "")  // дата окончания вызова
					)
				);
				// Kept as a live reference, so sanction and service elements added after the ZAP
				// is attached still land in the document.
				var sluch = zap.Element("SLUCH");
				this._hDoc.Root.Add(zap);

				// USL is appended at the end of SLUCH, after the trailing fields.
				if (c.Trombolisis) {
					sluch.Add(new XElement("USL", new XElement("IDSERV", 1)));
				}

				// Sanction rows are read only for these three company codes; for every other
				// company the case keeps SUMP equal to its sum.
				if (ProgramContext.Current.Company.Code == 45001 || ProgramContext.Current.Company.Code == 45002 || ProgramContext.Current.Company.Code == 45) {

					using (DbWorker sank_db = new DbWorker(sank.Current)) {
						DbCommand sankCmd = sank_db.CreateCommand();

						sankCmd.CommandText = String.Format("select S_CODE,S_SUM,S_TIP,S_OSN,S_COM,S_IST from sank where idcase={0} order by S_CODE desc", c.Id);
						DbDataReader data = sankCmd.ExecuteReader();
						// Each row is inserted directly after SANK_IT, so rows read in descending
						// S_CODE end up ascending: codes read as 3, 2, 1 appear as 1, 2, 3.
						while (data.Read()) {
							var sd = sluch.Element("SANK_IT");
							sd.AddAfterSelf(new XElement("SANK",
								new XElement("S_CODE", Convert.ToInt32(data[0])),
								new XElement("S_SUM", Convert.ToDecimal(data[1])),
								new XElement("S_TIP", Convert.ToInt32(data[2])),
								new XElement("S_OSN", Convert.ToInt32(data[3])),
								new XElement("S_COM", data[4].ToString()),
								new XElement("S_IST", Convert.ToInt32(data[5]))));
							hasDetail = 1;
						}
					}

				}
				// With any sanction, the paid sum drops to 0 and SANK_IT carries the full case
				// sum, whatever the S_SUM values. For example, a case of 1500 becomes SUMP 0 and
				// SANK_IT 1500.
				if (hasDetail == 1) {
					sluch.Element("SUMP").SetValue(0);
					sluch.Element("SANK_IT").SetValue(c.Sum);
				}
			}
		}

		public void SetComment(String comment) {
			this._hDoc.Root.Element("SCHET").Element("COMENTS").Value = comment;
		}

		public void SetNumber(String number) {
			this._hDoc.Root.Element("SCHET").Element("NSCHET").Value = number;
		}

		public void Write(Stream stream) {
			// Totals are filled just before serialising; SUMMAP is the case sum minus all three
			// sanction totals, so 1000 − 100 − 50 − 0 gives 850.
			this._hDoc.Root.Element("SCHET").Element("SUMMAV").SetValue(this._sum);
			this._hDoc.Root.Element("SCHET").Element("SUMMAP").SetValue(this._sum-this._sumMEK-this._sumMEE-this._sumEKMP);
			this._hDoc.Root.Element("SCHET").Element("SANK_MEK").SetValue(this._sumMEK);
			this._hDoc.Root.Element("SCHET").Element("SANK_MEE").SetValue(this._sumMEE);
			this._hDoc.Root.Element("SCHET").Element("SANK_EKMP").SetValue(this._sumEKMP);

			using (var zipStream = new ZipOutputStream(stream)) {
				ZipEntry entry;
				bool first = true;
				// After PutNextEntry opens each entry, its serializer writes straight into the zip
				// stream.
				foreach (var item in this._entries) {
					entry = new ZipEntry(item.Key);
					// Only the first entry enumerated receives this extra-data block.
					if (first) {
						ZipExtraData extraData = new ZipExtraData();
						extraData.StartNewEntry();
						extraData.AddLeInt(3);
						extraData.AddNewEntry(2);
						entry.ExtraData = extraData.GetEntryData();
						first = false;
					}
					zipStream.PutNextEntry(entry);
					item.Value.Serializer(zipStream, item.Value.Data);
				}
				// Close also closes the caller's stream, since ZipOutputStream owns its base
				// stream by default.
				zipStream.Finish();
				zipStream.Close();
			}
		}
	}
}
