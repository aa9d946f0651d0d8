/*
 * Defines OMSCompany, whose identity is Code plus OrgType and whose virtual FormattedCode is
 * overridden by MO, SMO and TFOMS to pad the code. The file also holds record classes for table
 * rows. Report, SpPodushNorm, Doctor, PersonalData and Case are mapped to tables by Dapper
 * attributes, while PolisRecord and DOC carry no mapping. Case reaches its Doctor and PersonalData
 * through Navigation attributes on DoctId and PatientId. Doctor.NameAndSpec depends on the global
 * AmbDb.Current being loaded.
 */
using System;

namespace Ambulance.BaseClasses
{
    public class OMSCompany
    {
        [Dapper.Column("Code", true)]
        public int Code { get; set; }
        public string ShortName { get; set; }
        public string Address { get; set; }
        public long OGRN { get; set; }
        public DateTime EditingDate { get; set; }
        public DateTime? ExpireDate { get; set; }
        public OrgTypes OrgType { get; set; }

        /// <summary>
        /// Only Code and OrgType count, so name, address and dates are ignored. The `as` cast lets
        /// an MO and an SMO with the same Code and OrgType compare equal, and null or a non-company
        /// gives false. The SMO window relies on this to check that an imported file targets
        /// ProgramContext.Current.Company.
        /// </summary>
        public override bool Equals(object obj)
        {
            var o = obj as OMSCompany;
            return o != null && this.Code == o.Code && this.OrgType == o.OrgType;
        }

        /// <summary>
        /// The hash comes from Code and OrgType, the fields Equals compares, so equal instances
        /// hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return Code.GetHashCode() ^ OrgType.GetHashCode();
        }

        /// <summary>
        /// The base form is the code with no padding, e.g. 45 gives "45". The subclasses pad to
        /// six, five or two digits.
        /// </summary>
        public virtual string FormattedCode { get { return Code.ToString(); } }
    }

    public class PolisRecord
    {
        public string SN { get; set; }
        public string FAMILY { get; set; }
        public string NAME { get; set; }
        public string FATHER { get; set; }
        public string SEX { get; set; }
        public string BIRTHDAY { get; set; }
        public string ADRES { get; set; }

        /// <summary>
        /// The three parts are joined with single spaces. A null FATHER leaves a trailing space,
        /// e.g. "A B ".
        /// </summary>
        public string FIO { get { return FAMILY + " " + NAME + " " + FATHER; } }
    }

    public class DOC
    {
        public int IDDOC { get; set; }
        public string DOCNAME { get; set; }
        public string DOCSER { get; set; }
        public string DOCNUM { get; set; }
        public DateTime? DATEEND { get; set; }
    }

    /// <summary>
    /// Несущность для хранения отчетов
    /// </summary>
    [Dapper.Table("Reports")]
    public class Report
    {
        [Dapper.Column("Id", true)]
        public int id { get; set; }
        /// <summary>
        /// Payer is nullable. The SMO window passes it as DBNull.Value when it is null.
        /// </summary>
        public int? Payer { get; set; }
        public int Month { get; set; }
        public int Year { get; set; }
        public int InteropCount { get; set; }
        public string Number { get; set; }
        /// <summary>
        /// Count is stored in the csCount column. The SMO import inserts 0 here, then recounts the
        /// Cases rows whose ReportId is the new report's Id.
        /// </summary>
        [Dapper.Column("csCount", false)]
        public int Count { get; set; }
        public int State { get; set; }
        public int MOCode { get; set; }
        public decimal Sum { get; set; }
    }

    [Dapper.Table("SpPodushNorm")]
    public class SpPodushNorm
    {
        [Dapper.Column("Id", true)]
        public int id { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public decimal PodushNorm { get; set; }
        public decimal kolvo_Astra { get; set; }
        public decimal kolvo_RGS { get; set; }
        public int MOCode { get; set; }
    }

    [Dapper.Table("Doctors")]
    public class Doctor
    {
        [Dapper.Column("Id", true)]
        public int Id { get; set; }
        public int Code { get; set; }
        public string FullName { get; set; }
        public int Spec { get; set; }
        public int MOCode { get; set; }
        public DateTime? RemoveDate { get; set; }

        /// <summary>
        /// Looks up Spec in AmbDb.Current.Specs, so the database object must be loaded and its
        /// lookup must contain this Spec. FullName "A B" with Spec 5 gives "A B (" + Specs[5] +
        /// ")".
        /// </summary>
        public string NameAndSpec { get { return FullName + " (" + AmbDb.Current.Specs[this.Spec] + ")"; } }
    }

    [Dapper.Table("PersonalData")]
    public class PersonalData
    {
        [Dapper.Column("Id", true)]
        public int Id { get; set; }
        public DateTime? BirthDate { get; set; }
        public int DocId { get; set; }
        public string PolSN { get; set; }
        public bool IsMale { get; set; }
        public string DocSN { get; set; }
        public string LastName { get; set; }
        public string FirstName { get; set; }
        public string SecondName { get; set; }
    }

    [Dapper.Table("Cases")]
    public class Case
    {
        [Dapper.Column("Id", true)]
        public int Id { get; set; }
        public int HistoryNumber { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime? ArrivalDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string DiagCode { get; set; }
        public int IDRMP { get; set; }
        public int IDIZ { get; set; }
        public int PatientId { get; set; }
        public int DoctId { get; set; }
        public int BrigId { get; set; }
        public int Flags { get; set; }
        public byte HType { get; set; }
        public int? SMOCode { get; set; }
        public string Comment { get; set; }
        public int? ReportId { get; set; }
        /// <summary>
        /// ExpId is stored in the column named exp.
        /// </summary>
        [Dapper.Column("exp", false)]
        public int ExpId { get; set; }
        public decimal Sum { get; set; }
        public byte AdHistoryNumber { get; set; }
        public bool IsFrozen { get; set; }
        public bool IsRemoved { get; set; }
        public bool Trombolisis { get; set; }
        public int MOCode { get; set; }
        public decimal? SANK_MEK { get; set; }
        public decimal? SANK_MEE { get; set; }
        public decimal? SANK_EKMP { get; set; }
        public DateTime InputDate { get; set; }
        public bool prNov { get; set; }

        /// <summary>
        /// The Navigation attributes pair DoctId with Doctor.Id and PatientId with PersonalData.Id.
        /// Report has no such attribute, even though ReportId is present.
        /// </summary>
        [Dapper.Navigation("DoctId", "Id")]
        public Doctor Doctor { get; set; }

        [Dapper.Navigation("PatientId", "Id")]
        public PersonalData PersonalData { get; set; }

        public Report Report { get; set; }
    }
}
