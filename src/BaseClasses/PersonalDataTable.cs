namespace Ambulance.BaseClasses
{
    /// <summary>
    /// Таблица персональных данных пациентов.
    /// </summary>
    public class PersonalDataTable : SqlTable<PersonalData>
    {
        public PersonalDataTable(DbWorker worker)
            : base(worker)
        {
        }

        /// <summary>
        /// Saves the data as a new row, even when it came from an existing one, and returns its Id.
        /// </summary>
        public int AddPersonalData(PersonalData pd)
        {
            return Insert(pd);
        }
    }
}
