/*
 * Exposes one report view's number, sum and count for a medical organization, plus an alternative
 * sum, SumP. For two company codes, SumP calls SpPodushNorm, which reads the SpPodushNorm row for
 * the main window's year and month and this organization's code, stores two products in fields and
 * returns one of them. Every read of SumP in those branches runs a new query.
 */
using System;
using System.Linq;
using Ambulance.BaseClasses;
using Xceed.Wpf.DataGrid;
using System.Data.SqlClient;

namespace Ambulance.UI
{
    class LPUViewModelSMO : LPUViewModelBase
    {
        decimal Astra;
        decimal RGS;
        public ReportView ReportView
        {
            get
            {
                // Single throws unless the base holds exactly one view; the constructor supplies
                // exactly one.
                return ReportViewsInternal.Single();
            }
        }
        protected override string Filter { get { return null; } }

        public void SpPodushNorm()
        {
            using (SqlConnection cnn = new SqlConnection(Ambulance.BaseClasses.AmbDb.Current.ConnectionString))
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = cnn;
                cnn.Open();
                cmd.CommandText = "select podushNorm,kolvo_Astra,kolvo_RGS from SpPodushNorm where year=@Year and month=@Month and MOcode=@MOcode";
                cmd.Parameters.AddWithValue("@Year", MainWindowView.Year);
                cmd.Parameters.AddWithValue("@Month", MainWindowView.Month);
                // A null organization code is sent as DBNull, so the equality filter matches no
                // rows and all three values stay zero.
                cmd.Parameters.AddWithValue("@MOcode", (object)MO.FormattedCode ?? DBNull.Value);
                decimal Podushnorm = 0;
                decimal AstraPod = 0;
                decimal RgsPod = 0;
                SqlDataReader rdr = cmd.ExecuteReader();
                // If several rows match, the last one wins; with no rows both Astra and RGS become
                // zero.
                while (rdr.Read())
                {                    
                    Podushnorm = Convert.ToDecimal(rdr[0]);
                    AstraPod = Convert.ToDecimal(rdr[1]);
                    RgsPod = Convert.ToDecimal(rdr[2]);
                }
                rdr.Close();
                cnn.Close();

                // For example, podushNorm 100 with kolvo_Astra 3 gives Astra 300.
                Astra = Podushnorm * AstraPod;
                RGS = Podushnorm * RgsPod;
            }
        }
        public string Number { get { return ReportView == null ? "" : ReportView.Number; } }
        public decimal SumP
        {
            get {
                if (Ambulance.BaseClasses.ProgramContext.Current.Company.Code == 45001)
                {
                    SpPodushNorm();
                    return Astra;
                }
                
                 else if (Ambulance.BaseClasses.ProgramContext.Current.Company.Code == 45002)
                 {
                   
                     SpPodushNorm();
                     return RGS;
                 }
                 else
                return ReportView == null ? 0 : ReportView.Report.Sum;
            }
            
             }
        public decimal Sum { get { return ReportView == null ? 0 : ReportView.Report.Sum; } }
        public int Count { get { return ReportView == null ? 0 : ReportView.Report.Count; } }

        /// <summary>
        /// The single report view is wrapped in a one-element array for the base class.
        /// </summary>
        public LPUViewModelSMO(MainWindowViewBase mwv, MO lpu, ReportView reportView) : base(mwv, lpu, new ReportView[] { reportView }) { }

        public override void OpenRegistry()
        {
            if (ReportView != null)
                ReportView.OpenRegistry();
        }
   
    }
}
