/*
 * Exercises the exchange archives named in the form HM045001S45002_240312.zip. The tests cover
 * parsing that name into sender, receiver, period and sequence number, company equality, the
 * writer's split of policy and document into series and number, and reading back an archive built
 * in the writer's layout. The constructor resets the MO and SMO directories on the shared
 * AmbDb.Current before each test. The class belongs to the AmbDb.Current collection, so xUnit does
 * not run it in parallel with other classes that replace those directories.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml.Linq;
using Ambulance.BaseClasses;
using Ambulance.BaseClasses.Interop;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace Ambulance.Tests
{
    [Collection("AmbDb.Current")]
    public class Order79Tests
    {
        public Order79Tests()
        {
            AmbDb.Current.MO = new Dictionary<int, MO> { { 45001, new MO { Code = 45001 } } };
            AmbDb.Current.SMO = new Dictionary<int, SMO> { { 45002, new SMO { Code = 45002, OrgType = OrgTypes.SMO } } };
        }

        [Fact]
        public void InfoParsesFileNameAndRefusesOtherNames()
        {
            // In HM045001S45002_240312, M045001 gives the source MO 45001 and S45002 the target
            // SMO 45002. Then 24 and 03 give the year and month, and 12 gives the sequence number.
            var info = new Order79Info("HM045001S45002_240312.zip");

            Assert.Equal(new MO { Code = 45001 }, info.Source);
            Assert.Equal(new SMO { Code = 45002, OrgType = OrgTypes.SMO }, info.Target);
            Assert.Equal(2024, info.Year);
            Assert.Equal(3, info.Month);
            Assert.Equal(12, info.InteropNum);
            // A name that does not follow the pattern is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => new Order79Info("реестр_март.zip"));
        }

        [Fact]
        public void CompaniesEqualByCodeAndTypeHashAlike()
        {
            // A fresh MO with the same code is found in a hash set holding the directory's
            // instance, so equality and hash code both go by code and type, not by reference.
            Assert.Contains(new MO { Code = 45001 }, new HashSet<OMSCompany> { AmbDb.Current.MO[45001] });
            Assert.Single(new OMSCompany[] { new SMO { Code = 45002, OrgType = OrgTypes.SMO }, AmbDb.Current.SMO[45002] }.Distinct());
        }

        /// <summary>A policy stored without a space and a document without "|" are written as numbers with an empty series.</summary>
        [Fact]
        public void WriterTakesValueWithoutSeparatorAsNumber()
        {
            ProgramContext.Init(new MO { Code = 45003 });
            // The constructor reads the database for the number, so the writer gets its two documents directly.
            var writer = (Order79Writer)FormatterServices.GetUninitializedObject(typeof(Order79Writer));
            var h = new XDocument(new XElement("ZL_LIST"));
            var l = new XDocument(new XElement("PERS_LIST"));
            typeof(Order79Writer).GetField("_hDoc", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(writer, h);
            typeof(Order79Writer).GetField("_pDoc", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(writer, l);

            writer.AddCases(new[] { new Case { Id = 71, Doctor = new Doctor(), PersonalData = new PersonalData { PolSN = "4598765432101234", DocSN = "123456" } } });

            var pacient = h.Root.Element("ZAP").Element("PACIENT");
            var pers = l.Root.Element("PERS");
            // The series come out as empty strings rather than missing elements, since Value is
            // read from each element directly.
            Assert.Equal(new[] { "", "4598765432101234", "", "123456" },
                new[] { pacient.Element("SPOLIS").Value, pacient.Element("NPOLIS").Value, pers.Element("DOCSER").Value, pers.Element("DOCNUM").Value });
        }

        /// <summary>An archive in the layout Order79Writer writes (its constructor needs the database for the number).</summary>
        private static string WriteArchive()
        {
            // The register holds a header, an invoice with totals and one ZAP with patient, case
            // and service. DATE_1 and DATE_2 carry the call's day and time separately, ARRIVALDATE
            // is day.month.year text, and ENDDATE is left empty.
            var h = new XDocument(new XDeclaration("1.0", "windows-1251", "yes"),
                new XElement("ZL_LIST",
                    new XElement("ZGLV", new XElement("VERSION", "1.0"), new XElement("DATA", "2024-04-02"), new XElement("FILENAME", "HM045001S45002_24033")),
                    new XElement("SCHET", new XElement("CODE_MO", 45001), new XElement("YEAR", 2024), new XElement("MONTH", 3), new XElement("NSCHET", "17/3"),
                        new XElement("DSCHET", "2024-04-02"), new XElement("PLAT", 45002), new XElement("SUMMAV", 2500.50m), new XElement("COMENTS", "1"),
                        new XElement("SUMMAP", 2500.50m), new XElement("SANK_MEK", 0m), new XElement("SANK_MEE", 0m), new XElement("SANK_EKMP", 0m)),
                    new XElement("ZAP", new XElement("N_ZAP", ""), new XElement("PR_NOV", 0),
                        new XElement("PACIENT", new XElement("ID_PAC", 71), new XElement("VPOLIS", ""), new XElement("SPOLIS", "АБ"), new XElement("NPOLIS", "4512345"),
                            new XElement("SMO", "45002"), new XElement("SMO_OGRN", ""), new XElement("SMO_OK", "")),
                        new XElement("SLUCH", new XElement("IDCASE", 71), new XElement("USL_OK", 4), new XElement("VIDPOM", 2), new XElement("EXTR", 2), new XElement("PROFIL", 84),
                            new XElement("NHISTORY", 1203), new XElement("DATE_1", "2024-03-05"), new XElement("DATE_2", "14:20:00"), new XElement("DS1", "I21.0"),
                            new XElement("RSLT", 403), new XElement("ISHOD", 402), new XElement("PRVS", 76), new XElement("IDDOKT", 15), new XElement("IDSP", 15),
                            new XElement("ED_COL", 1), new XElement("SUMV", 2500.50m), new XElement("OPLATA", 1), new XElement("SUMP", 2500.50m), new XElement("SANK_IT"),
                            new XElement("HTYPE", 1), new XElement("NHISTORYEX", 0), new XElement("INPUTDATE", "05.03.2024 15:00:00"),
                            new XElement("ARRIVALDATE", "05.03.2024 14:35:00"), new XElement("ENDDATE", ""),
                            new XElement("USL", new XElement("IDSERV", 1))))));
            // The patient list links to the register through ID_PAC 71 and names the register file
            // in FILENAME1.
            var l = new XDocument(new XDeclaration("1.0", "windows-1251", "yes"),
                new XElement("PERS_LIST",
                    new XElement("ZGLV", new XElement("VERSION", "1.0"), new XElement("DATA", "2024-04-02"), new XElement("FILENAME", "LM045001S45002_24033"), new XElement("FILENAME1", "HM045001S45002_24033")),
                    new XElement("PERS", new XElement("ID_PAC", 71), new XElement("FAM", "Петрова"), new XElement("IM", "Анна"), new XElement("OT", "Ивановна"),
                        new XElement("W", 2), new XElement("DR", "1950-07-21"), new XElement("DOCTYPE", 14), new XElement("DOCSER", "37 05"), new XElement("DOCNUM", "123456"))));
            // The doctors list inside the archive supplies the doctor with Code 15, which the
            // case's IDDOKT refers to.
            var doctors = new XDocument(new XDeclaration("1.0", "windows-1251", "yes"),
                new XElement("root", new XElement("doctor", new XAttribute("Code", 15), new XAttribute("Spec", 76), new XAttribute("FullName", "Сидоров С.С."))));

            // A fresh folder under the temp directory lets the archive keep its exact name, which
            // the reader parses. The tail 24033 gives year 24, month 03 and number 3.
            var fileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "HM045001S45002_24033.zip");
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            using (var zip = new ZipOutputStream(File.Create(fileName)))
            {
                bool first = true;
                foreach (var entry in new[] { Tuple.Create("HM045001S45002_24033.xml", h), Tuple.Create("LM045001S45002_24033.xml", l), Tuple.Create("doctors.xml", doctors) })
                {
                    var zipEntry = new ZipEntry(entry.Item1);
                    // Only the first entry gets an extra-data block, and the first flag ensures
                    // that.
                    if (first)
                    {
                        var extraData = new ZipExtraData();
                        // StartNewEntry opens a block, AddLeInt adds the four-byte little-endian
                        // value 3, and AddNewEntry(2) closes it under tag 2.
                        extraData.StartNewEntry();
                        extraData.AddLeInt(3);
                        extraData.AddNewEntry(2);
                        zipEntry.ExtraData = extraData.GetEntryData();
                        first = false;
                    }
                    zip.PutNextEntry(zipEntry);
                    // The entries are written with the writer's own serializer, so each document's
                    // bytes are what the writer would put into the archive.
                    Order79Writer.XDocumentSerializer(zip, entry.Item2);
                }
            }
            return fileName;
        }

        [Fact]
        public void ReaderGivesBackHeaderCasesAndPatients()
        {
            var reader = new Order79Reader(WriteArchive(), true);

            // InteropNum 3 comes from the last digit group of the archive name, not from the XML.
            Assert.Equal(3, reader.Info.InteropNum);
            var report = reader.ReadReports();
            Assert.Equal(new object[] { 45001, 2024, 3, "17/3", 45002, 2500.50m },
                new object[] { report.MOCode, report.Year, report.Month, report.Number, report.Payer, report.Sum });

            var c = Assert.Single(reader.ReadCases());
            Assert.Equal(2500.50m, c.Sum);
            Assert.Equal(new DateTime(2024, 3, 5, 14, 20, 0), c.StartDate);
            Assert.Equal(new DateTime(2024, 3, 5, 14, 35, 0), c.ArrivalDate);
            Assert.Null(c.EndDate);
            Assert.Equal(new object[] { 1203, "I21.0", 403, 402, 45002, true, 45001 },
                new object[] { c.HistoryNumber, c.DiagCode, c.IDRMP, c.IDIZ, c.SMOCode, c.Trombolisis, c.MOCode });
            Assert.Equal(new object[] { 15, 76, "Сидоров С.С." }, new object[] { c.Doctor.Code, c.Doctor.Spec, c.Doctor.FullName });

            var p = c.PersonalData;
            // The expected storage forms join the document series and number with "|" and the
            // policy series and number with a space. W 2 reads as not male.
            Assert.Equal(new object[] { "Петрова", "Анна", "Ивановна", false, new DateTime(1950, 7, 21), 14, "37 05|123456", "АБ 4512345" },
                new object[] { p.LastName, p.FirstName, p.SecondName, p.IsMale, p.BirthDate, p.DocId, p.DocSN, p.PolSN });

            // PFile returns the patient list in a form XDocument.Load accepts, and GetStream finds
            // any other entry by its name.
            Assert.Equal("Петрова", XDocument.Load(reader.PFile()).Root.Element("PERS").Element("FAM").Value);
            Assert.NotNull(reader.GetStream("doctors.xml"));
        }
    }
}
