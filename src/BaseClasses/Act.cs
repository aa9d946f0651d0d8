/*
 * Plain data classes mapped by Dapper attributes to the Acts, Expertises and Sanctions tables. An
 * Act carries its Expertise rows in Expertises, and each Expertise holds ActId and SanctionId
 * integer fields. Only Sanction computes a value.
 */
using System.Collections.Generic;

namespace Ambulance.BaseClasses
{
    [Dapper.Table("Acts")]
    public class Act
    {
        [Dapper.Column("Id", true)]
        public int Id { get; set; }
        public int MedOrgCode { get; set; }
        public int ExpertId { get; set; }
        public int ExpTypeId { get; set; }
        public int MTypeId { get; set; }
        public int ReasonId { get; set; }
        public string ActNumber { get; set; }
        public short Month { get; set; }
        public short Year { get; set; }
        public int OwnerId { get; set; }
        public ICollection<Expertise> Expertises { get; set; }
    }

    [Dapper.Table("Expertises")]
    public class Expertise
    {
        [Dapper.Column("Id", true)]
        public int Id { get; set; }
        public int SanctionId { get; set; }
        public int ActId { get; set; }
        public bool UseFine { get; set; }
        public int ForeignId { get; set; }
    }

    [Dapper.Table("Sanctions")]
    public class Sanction
    {
        [Dapper.Column("Id", true)]
        public int Id { get; set; }
        public int Kod { get; set; }
        public string Code { get; set; }
        public decimal FineMultiplier { get; set; }
        public decimal nfpMultiplier { get; set; }
        public string Description { get; set; }
        public int Type { get; set; }
        public System.DateTime DSsank { get; set; }
        public System.DateTime DEsank { get; set; }

        /// <summary>
        /// Joins Code and Description with a single space, e.g. Code "A1" and Description "Fine"
        /// give "A1 Fine". A null part contributes nothing, but the space is still there.
        /// </summary>
        public string CodeAndText { get { return Code + " " + Description; } }
    }
}
