using System;
using Ambulance.BaseClasses.Interop;

namespace Ambulance.BaseClasses
{
    /// <summary>
    /// The organisation the program works for; Current stays null until Init is called.
    /// </summary>
    public class ProgramContext
    {
        public static ProgramContext Current { get; private set; }

        public OMSCompany Company { get; private set; }

        /// <summary>
        /// Reads the organisation letter and code written by GetCodeForConfig, e.g. "M045001";
        /// throws when they name no organisation.
        /// </summary>
        public static void Init(string mcod)
        {
            var company = Order79Info.ParseCompany(mcod);
            if (company == null)
            {
                throw new ArgumentException("Неизвестный код организации: " + mcod);
            }
            Init(company);
        }

        public static void Init(OMSCompany company)
        {
            Current = new ProgramContext { Company = company };
        }

        public string GetCodeForConfig()
        {
            return Order79Info.GetPrefixedCode(Company);
        }
    }
}
