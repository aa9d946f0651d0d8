using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;

namespace Ambulance.BaseClasses
{
    /// <summary>
    /// Расчет стоимости вызова по тарифам из таблицы Tarifs.
    /// </summary>
    public class TarifCalculator
    {
        private readonly DateTime _monthStart;
        private readonly IList<Tarif> _tarifs;

        public TarifCalculator(int year, int month, IEnumerable<Tarif> tarifs)
        {
            _monthStart = new DateTime(year, month, 1);
            _tarifs = tarifs.OrderBy(t => t.DateBeg).ToList();
        }

        public static TarifCalculator GetTarifCalculator(int year, int month)
        {
            using (var w = new DbWorker(AmbDb.Current))
            {
                return new TarifCalculator(year, month, w.Connection.Query<Tarif>("select Id, DateBeg, DateEnd, Sum from Tarifs").ToList());
            }
        }

        /// <summary>
        /// The price of the case: the tariff whose period holds the day of the case's StartDate.
        /// </summary>
        public decimal CalculateTarif(Case c)
        {
            var tarif = _tarifs.FirstOrDefault(t => t.Holds(c.StartDate.Date));
            if (tarif == null)
            {
                throw new Exception("Не найден тариф на " + c.StartDate.ToString("dd.MM.yyyy"));
            }
            return tarif.Sum;
        }

        /// <summary>
        /// The tariffs in force during the month, e.g. "Тариф на вызов СМП: 1850,00 руб. с 01.01.2016".
        /// </summary>
        public override string ToString()
        {
            var monthEnd = _monthStart.AddMonths(1).AddDays(-1);
            var inForce = _tarifs.Where(t => t.DateBeg <= monthEnd && (t.DateEnd == null || t.DateEnd >= _monthStart));
            return "Тариф на вызов СМП: " + string.Join("; ", inForce.Select(t => t.Sum.ToString("0.00") + " руб. с " + t.DateBeg.ToString("dd.MM.yyyy")));
        }
    }

    [Dapper.Table("Tarifs")]
    public class Tarif
    {
        [Dapper.Column("Id", true)]
        public int Id { get; set; }
        public DateTime DateBeg { get; set; }
        public DateTime? DateEnd { get; set; }
        public decimal Sum { get; set; }

        public bool Holds(DateTime date)
        {
            return DateBeg <= date && (DateEnd == null || date <= DateEnd);
        }
    }
}
