/*
 * Checks that the configuration code ProgramContext gives for each kind of company can be passed
 * back to Init to find the same directory instance. Codes that name no known organisation must
 * throw.
 */
using System;
using System.Collections.Generic;
using Ambulance.BaseClasses;
using Xunit;

namespace Ambulance.Tests
{
    [Collection("AmbDb.Current")]
    public class ProgramContextTests
    {
        public ProgramContextTests()
        {
            AmbDb.Current.MO = new Dictionary<int, MO> { { 45001, new MO { Code = 45001, ShortName = "ГБУ ССМП" } } };
            AmbDb.Current.SMO = new Dictionary<int, SMO> { { 45002, new SMO { Code = 45002, ShortName = "СМО", OrgType = OrgTypes.SMO } } };
        }

        /// <summary>The MO comes from the MO table with OrgType unset, and MCOD is what the v27 update reads as 'M' + code.</summary>
        [Theory]
        [InlineData(OrgTypes.MO, "M045001")]
        [InlineData(OrgTypes.SMO, "S45002")]
        [InlineData(OrgTypes.TFOMS, "T45")]
        public void InitReadsWhatGetCodeForConfigWrote(OrgTypes orgType, string expectedCode)
        {
            OMSCompany company = orgType == OrgTypes.MO ? AmbDb.Current.MO[45001] : orgType == OrgTypes.SMO ? (OMSCompany)AmbDb.Current.SMO[45002] : TFOMS.Current;
            ProgramContext.Init(company);
            var code = ProgramContext.Current.GetCodeForConfig();
            // Switching to TFOMS.Zero in between ensures that the final Company comes from parsing
            // the code, not from the earlier Init.
            ProgramContext.Init(TFOMS.Zero);

            ProgramContext.Init(code);

            Assert.Equal(expectedCode, code);
            // Assert.Same requires Init to settle on the very directory object, not an equal copy.
            Assert.Same(company, ProgramContext.Current.Company);
        }

        [Theory]
        [InlineData("X045001")]
        [InlineData("M045999")]
        [InlineData("")]
        public void InitThrowsOnCodeNamingNoOrganisation(string mcod)
        {
            Assert.ThrowsAny<Exception>(() => ProgramContext.Init(mcod));
        }
    }
}
