namespace Ambulance.BaseClasses
{
    /// <summary>
    /// База актов и санкций (таблица sank, хранимые процедуры sp_set_sank, sp_del_sank, sp_recalc_sum).
    /// </summary>
    public class sank : SqlDbBase
    {
        public static sank Current = new sank();
    }
}
