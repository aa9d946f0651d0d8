/*
 * ItemPN.GetItems builds per-MO rows of a per-capita norm, a count and their product for a given
 * year and month, taken from SpPodushNorm. The count column comes from a name chosen by company
 * code. A first query only checks whether the month already has rows. If it has none, the norm
 * comes from the previous month while the count still comes from the requested month; otherwise
 * both come from the requested month. MOs appear when pos1 >= 0, in pos1 order.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Data.SqlClient;
using Ambulance.BaseClasses;

namespace Ambulance.UI
{
    class ItemPN
    {
        public string mo { get; set; }
        public int moCode { get; set; }
        public decimal norm { get; set; }
        public decimal kol { get; set; }
        public decimal sum { get; set; }

        public static ObservableCollection<ItemPN> GetItems(int year, int month)
        {
            ObservableCollection<ItemPN> rv = new ObservableCollection<ItemPN>();

            // f becomes 1 as soon as the requested month has at least one SpPodushNorm row.
            int f = 0;
            string org="";
            // The company code picks which count column is read.
            if (ProgramContext.Current.Company.Code == 45001)
                org = "kolvo_Astra";
            if (ProgramContext.Current.Company.Code == 45002)
                org = "kolvo_RGS";
            using (SqlConnection conn = new SqlConnection(AmbDb.Current.ConnectionString))
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;

                conn.Open();
                //проверка,чтобы новые значения не заменялись старыми,если их уже пересчитали
                cmd.CommandText = string.Format(@"select year,month,podushNorm,{2},MOcode 
                                                from SpPodushNorm 
                                                where year={0} and month={1}",year,month,org);
                SqlDataReader rdr = cmd.ExecuteReader();
                // The loop only detects whether any row exists; the values themselves are not
                // used.
                while (rdr.Read())
                {
                    f = 1;
                }
                // The reader is closed so the same connection can run the next query.
                rdr.Close();
                if (f == 0)
                {
                    // With no rows yet, the norm comes from the previous month and the count from
                    // the current one; year*12+month reaches last December from January.
                    cmd.CommandText = string.Format(@"select ShortName,Code,isnull(norm.PodushNorm,0),isnull(kol.{3},0)
                                                    from MO
                                                    left join(select {3},MOcode 
                                                    from SpPodushNorm 
                                                    where year={1} and month={2}) as kol on kol.MOcode=MO.Code
                                                    left join(select podushNorm, MOcode
                                                    from SpPodushNorm 
                                                    where year*12+month={1}*12+{0}) as norm on norm.MOcode=MO.Code
                                                    where pos1>=0
                                                    order by pos1", month-1, year, month,org);
                } else
                {
                    // Norm and count both come from the requested month's rows here.
                    cmd.CommandText = string.Format(@"select ShortName,Code,isnull(podushNorm,0),isnull({3},0)
                                                from MO
                                                left join(select year,month,podushNorm,{3},MOcode 
                                                from SpPodushNorm 
                                                where year={1} and month={2}) as norm on norm.MOcode=MO.Code
                                                where pos1>=0
                                                order by pos1", month - 1, year, month, org);
                }
                rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    rv.Add(new ItemPN()
                    {
                        mo = rdr[0].ToString(),
                        moCode = Convert.ToInt32(rdr[1]),
                        norm = Convert.ToDecimal(rdr[2]),
                        kol = Convert.ToDecimal(rdr[3]),
                        sum = Convert.ToDecimal(rdr[2])*Convert.ToDecimal(rdr[3])
                    });
                }
                conn.Close();
            }
            return rv;
        }
    }
}
