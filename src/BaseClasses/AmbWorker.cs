namespace Ambulance.BaseClasses
{
    /// <summary>
    /// Работа с основной базой данных (AmbDb.Current): таблицы вызовов, врачей и персональных данных.
    /// </summary>
    public class AmbWorker : DbWorker
    {
        public AmbWorker()
            : base(AmbDb.Current)
        {
        }

        public SqlTable<Case> Cases { get { return new SqlTable<Case>(this); } }

        public SqlTable<Doctor> Doctors { get { return new SqlTable<Doctor>(this); } }

        public PersonalDataTable PersonalData { get { return new PersonalDataTable(this); } }
    }
}
