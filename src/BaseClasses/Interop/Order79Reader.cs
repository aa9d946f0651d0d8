namespace Ambulance.BaseClasses.Interop {
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Xml.Linq;
	using Dapper;
	using ICSharpCode.SharpZipLib.Zip;

	/// <summary>
	/// Reads back an archive written by Order79Writer: the H file (ZL_LIST), the L file
	/// (PERS_LIST) and doctors.xml.
	/// </summary>
	public class Order79Reader {

		private readonly string _zipFileName;
		private readonly Order79Info _info;

		public Order79Info Info {
			get { return this._info; }
		}

		/// <summary>
		/// isRegistry is true for a registry that is checked and loaded; the archive is read the
		/// same way either way.
		/// </summary>
		public Order79Reader(string zipFileName, bool isRegistry) {
			this._zipFileName = zipFileName;
			this._info = new Order79Info(Path.GetFileName(zipFileName));
		}

		public Stream HFile() {
			return GetStream(FindXmlEntry('H'));
		}

		public Stream PFile() {
			return GetStream(FindXmlEntry('L'));
		}

		/// <summary>
		/// The entry is copied into memory, so the stream outlives the archive; null when the
		/// archive has no such entry.
		/// </summary>
		public Stream GetStream(string entryName) {
			using (var zip = new ZipFile(this._zipFileName)) {
				var entry = zip.GetEntry(entryName);
				if (entry == null) {
					return null;
				}
				var memory = new MemoryStream();
				using (var stream = zip.GetInputStream(entry)) {
					stream.CopyTo(memory);
				}
				memory.Position = 0;
				return memory;
			}
		}

		private string FindXmlEntry(char prefix) {
			using (var zip = new ZipFile(this._zipFileName)) {
				return zip.Cast<ZipEntry>().Select(e => e.Name).First(n => n[0] == prefix && n.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
			}
		}

		/// <summary>
		/// The SCHET header; Sum is the billed total SUMMAV.
		/// </summary>
		public Report ReadReports() {
			var schet = XDocument.Load(HFile()).Root.Element("SCHET");
			return new Report {
				MOCode = (int)schet.Element("CODE_MO"),
				Year = (int)schet.Element("YEAR"),
				Month = (int)schet.Element("MONTH"),
				Number = schet.Element("NSCHET").Value,
				Payer = (int)schet.Element("PLAT"),
				Sum = (decimal)schet.Element("SUMMAV")
			};
		}

		public IEnumerable<Case> ReadCases() {
			return ReadCases(XDocument.Load(HFile()).Root, ReadDoctorList());
		}

		/// <summary>
		/// Doctors from doctors.xml by code; a code missing there is added from the case's
		/// IDDOKT and PRVS.
		/// </summary>
		private IEnumerable<Case> ReadCases(XElement h, IDictionary<int, Doctor> doctors) {
			var persons = XDocument.Load(PFile()).Root.Elements("PERS").ToDictionary(p => (int)p.Element("ID_PAC"));
			int moCode = (int)h.Element("SCHET").Element("CODE_MO");

			foreach (var zap in h.Elements("ZAP")) {
				var pacient = zap.Element("PACIENT");
				var sluch = zap.Element("SLUCH");
				var pers = persons[(int)pacient.Element("ID_PAC")];
				int doctorCode = (int)sluch.Element("IDDOKT");
				Doctor doctor;
				if (!doctors.TryGetValue(doctorCode, out doctor)) {
					doctor = new Doctor { Code = doctorCode, Spec = (int)sluch.Element("PRVS"), MOCode = moCode };
					doctors.Add(doctorCode, doctor);
				}
				var smo = pacient.Element("SMO").Value;

				yield return new Case {
					Id = (int)sluch.Element("IDCASE"),
					prNov = (int)zap.Element("PR_NOV") == 1,
					SMOCode = smo.Length == 0 ? (int?)null : int.Parse(smo),
					HistoryNumber = (int)sluch.Element("NHISTORY"),
					StartDate = DateTime.ParseExact(sluch.Element("DATE_1").Value + " " + sluch.Element("DATE_2").Value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
					DiagCode = NullIfEmpty(sluch.Element("DS1").Value),
					IDRMP = (int)sluch.Element("RSLT"),
					IDIZ = (int)sluch.Element("ISHOD"),
					Sum = (decimal)sluch.Element("SUMV"),
					Trombolisis = sluch.Element("USL") != null,
					HType = (byte)(int)sluch.Element("HTYPE"),
					AdHistoryNumber = (byte)(int)sluch.Element("NHISTORYEX"),
					InputDate = ParseDateTime(sluch.Element("INPUTDATE").Value).Value,
					ArrivalDate = ParseDateTime(sluch.Element("ARRIVALDATE").Value),
					EndDate = ParseDateTime(sluch.Element("ENDDATE").Value),
					MOCode = moCode,
					Doctor = doctor,
					PersonalData = new PersonalData {
						LastName = pers.Element("FAM").Value,
						FirstName = pers.Element("IM").Value,
						SecondName = pers.Element("OT").Value,
						IsMale = (int)pers.Element("W") == 1,
						BirthDate = pers.Element("DR").Value.Length == 0 ? (DateTime?)null : DateTime.ParseExact(pers.Element("DR").Value, "yyyy-MM-dd", CultureInfo.InvariantCulture),
						DocId = (int)pers.Element("DOCTYPE"),
						DocSN = JoinOrNull(pers.Element("DOCSER").Value, "|", pers.Element("DOCNUM").Value),
						PolSN = JoinOrNull(pacient.Element("SPOLIS").Value, " ", pacient.Element("NPOLIS").Value)
					}
				};
			}
		}

		private Dictionary<int, Doctor> ReadDoctorList() {
			var stream = GetStream("doctors.xml");
			if (stream == null) {
				return new Dictionary<int, Doctor>();
			}
			return XDocument.Load(stream).Root.Elements("doctor").ToDictionary(
				d => (int)d.Attribute("Code"),
				d => new Doctor { Code = (int)d.Attribute("Code"), Spec = (int)d.Attribute("Spec"), FullName = (string)d.Attribute("FullName") });
		}

		/// <summary>
		/// Writes the archive's cases and sanctions (SANK) into the database, the cases under
		/// report reportId; a case of the report with the same history number and start is reused
		/// and only takes the sanction sums (the MO loading the insurer's control results for its
		/// own report). A case added gets its doctor by code for moCode, added when missing. The
		/// sanctions go where sp_del_sank cleared them: the main database for an MO, the acts
		/// database (sank.Current) for an SMO or TFOMS.
		/// </summary>
		public void ReadDoctors(int moCode, int reportId) {
			var h = XDocument.Load(HFile()).Root;
			var cases = ReadCases(h, ReadDoctorList()).ToList();
			var sanctions = h.Elements("ZAP").Select(z => z.Element("SLUCH"))
				.ToDictionary(s => (int)s.Element("IDCASE"), s => s.Elements("SANK").ToList());

			using (var worker = new AmbWorker())
			using (var sankWorker = ProgramContext.Current.Company.OrgType == OrgTypes.MO ? worker : new DbWorker(sank.Current)) {
				foreach (var c in cases) {
					var caseSanctions = sanctions[c.Id];
					c.SANK_MEK = SanctionSum(caseSanctions, 1);
					c.SANK_MEE = SanctionSum(caseSanctions, 2);
					c.SANK_EKMP = SanctionSum(caseSanctions, 3);
					c.ReportId = reportId;
					c.Id = worker.Connection.Query<int>("select Id from Cases where ReportId=@ReportId and HistoryNumber=@HistoryNumber and StartDate=@StartDate", new { c.ReportId, c.HistoryNumber, c.StartDate }).FirstOrDefault();
					if (c.Id == 0) {
						var doctor = c.Doctor;
						if (doctor.Id == 0) {
							doctor.MOCode = moCode;
							doctor.Id = worker.Connection.Query<int>("select Id from Doctors where MOCode=@MOCode and Code=@Code", new { doctor.MOCode, doctor.Code }).FirstOrDefault();
							if (doctor.Id == 0) {
								doctor.Id = worker.Doctors.Insert(doctor);
							}
						}
						c.DoctId = doctor.Id;
						c.PatientId = worker.PersonalData.AddPersonalData(c.PersonalData);
						c.Id = worker.Cases.Insert(c);
					}
					else {
						worker.Connection.Execute("update Cases set SANK_MEK=@SANK_MEK, SANK_MEE=@SANK_MEE, SANK_EKMP=@SANK_EKMP where Id=@Id", new { c.SANK_MEK, c.SANK_MEE, c.SANK_EKMP, c.Id });
					}
					foreach (var s in caseSanctions) {
						sankWorker.Connection.Execute("insert sank (IDCASE, USL_OK, ID_REPORT, MCOD, SMO, S_SUM, S_TIP, S_OSN, S_COM, S_IST) values (@IDCASE, 4, @ID_REPORT, @MCOD, @SMO, @S_SUM, @S_TIP, @S_OSN, @S_COM, @S_IST)",
							new { IDCASE = c.Id, ID_REPORT = reportId, MCOD = moCode, SMO = c.SMOCode, S_SUM = (decimal)s.Element("S_SUM"), S_TIP = (int)s.Element("S_TIP"), S_OSN = (int)s.Element("S_OSN"), S_COM = s.Element("S_COM").Value, S_IST = (int)s.Element("S_IST") });
					}
				}
			}
		}

		/// <summary>
		/// The sum of the case's sanctions of one type (S_TIP 1 MEK, 2 MEE, 3 EKMP); null when
		/// there are none.
		/// </summary>
		private static decimal? SanctionSum(IEnumerable<XElement> sank, int type) {
			var sums = sank.Where(s => (int)s.Element("S_TIP") == type).Select(s => (decimal)s.Element("S_SUM")).ToList();
			return sums.Count == 0 ? (decimal?)null : sums.Sum();
		}

		private static string NullIfEmpty(string s) {
			return s.Length == 0 ? null : s;
		}

		/// <summary>
		/// The reverse of the writer's split of "series|number" and "series number".
		/// </summary>
		private static string JoinOrNull(string series, string separator, string number) {
			return series.Length == 0 && number.Length == 0 ? null : series + separator + number;
		}

		private static DateTime? ParseDateTime(string s) {
			return s.Length == 0 ? (DateTime?)null : DateTime.ParseExact(s, "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
		}
	}
}
