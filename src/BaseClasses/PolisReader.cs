/*
 * Exposes the policy register file as an IDataReader, so a bulk copy can pull its rows one at a
 * time. The constructor resolves each required field name to its column index once. Read skips
 * deleted records, builds the next row as an object array from those indexes, and keeps it until
 * the following Read. GetValue, the indexers, IsDBNull, GetName and GetOrdinal all work from that
 * array and from Columns. Every typed getter and the schema members throw NotSupportedException.
 */
using System;
using System.Data;
using System.Globalization;
using SocialExplorer.IO.FastDBF;

namespace Ambulance.BaseClasses
{
    /// <summary>
    /// Reads the policy register polis.dbf for the bulk copy into table polis. The file's fields:
    /// POL_SER and POL_NUM (policy series and number), F, I, O (surname, name, patronymic),
    /// W (sex, "М" or "Ж"), DR (birth date) and ADRES. The columns, in the order of table polis:
    /// SN (series and number joined by a space), FAMILY, NAME, FATHER, SEX, BIRTHDAY (the short
    /// date text CaseViewModel.FindInPolis compares with) and ADRES. Deleted records are skipped.
    /// </summary>
    public class PolisReader : IDataReader
    {
        /// <summary>
        /// Positions here are the row layout: _values[i] holds column Columns[i], and GetName and
        /// GetOrdinal rely on that match.
        /// </summary>
        private static readonly string[] Columns = { "SN", "FAMILY", "NAME", "FATHER", "SEX", "BIRTHDAY", "ADRES" };
        /// <summary>
        /// Read addresses these by fixed position through _fields. Eight fields give seven columns
        /// because POL_SER and POL_NUM are joined into SN.
        /// </summary>
        private static readonly string[] Fields = { "POL_SER", "POL_NUM", "F", "I", "O", "W", "DR", "ADRES" };

        private readonly DbfFile _file;
        /// <summary>
        /// _fields[i] is the file's column index for Fields[i], filled once by the constructor.
        /// </summary>
        private readonly int[] _fields = new int[Fields.Length];
        /// <summary>
        /// The current row. It is null before the first Read and again after Read returns false.
        /// </summary>
        private object[] _values;

        /// <summary>Throws when the file is not a .dbf or lacks one of the register's fields.</summary>
        public PolisReader(string fileName)
        {
            _file = new DbfFile(fileName);
            for (int i = 0; i < Fields.Length; i++)
            {
                _fields[i] = _file.Header.FindColumn(Fields[i]);
                // A negative index means the field was not found. The file is disposed here
                // because a throwing constructor leaves the caller no object to dispose.
                if (_fields[i] < 0)
                {
                    _file.Dispose();
                    throw new InvalidOperationException("В файле нет поля " + Fields[i]);
                }
            }
        }

        /// <summary>
        /// This is the header's record count, which includes deleted records. It can therefore
        /// exceed the number of rows Read returns.
        /// </summary>
        public int RecordsCount { get { return _file.Header.RecordCount; } }

        /// <summary>
        /// Seven columns, not the eight source fields.
        /// </summary>
        public int FieldCount { get { return Columns.Length; } }

        public bool IsClosed { get; private set; }

        public object this[int i] { get { return GetValue(i); } }

        public object this[string name] { get { return GetValue(GetOrdinal(name)); } }

        public bool Read()
        {
            DbfRecord record;
            // Keeps reading until a record that is not deleted or the end of the file.
            do
            {
                record = _file.ReadNext();
                if (record == null)
                {
                    // Clearing the row at the end makes the accessors fail instead of returning
                    // the last record again.
                    _values = null;
                    return false;
                }
            }
            while (record.IsDeleted);

            DateTime birthday;
            // For example, POL_SER "AB" and POL_NUM "123456" give SN "AB 123456". DR "19800215"
            // gives the short date in the current culture, and a blank or malformed DR gives
            // DBNull.
            _values = new object[]
            {
                record[_fields[0]] + " " + record[_fields[1]],
                record[_fields[2]],
                record[_fields[3]],
                record[_fields[4]],
                record[_fields[5]],
                DateTime.TryParseExact(record[_fields[6]], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out birthday)
                    ? (object)birthday.ToShortDateString()
                    : DBNull.Value,
                record[_fields[7]]
            };
            return true;
        }

        public object GetValue(int i)
        {
            return _values[i];
        }

        public bool IsDBNull(int i)
        {
            // Only the birthday fallback in Read puts DBNull into a row.
            return _values[i] == DBNull.Value;
        }

        public string GetName(int i)
        {
            return Columns[i];
        }

        public int GetOrdinal(string name)
        {
            // Names are matched without regard to case. An unknown name throws
            // IndexOutOfRangeException, as the IDataReader name indexer does.
            int i = Array.FindIndex(Columns, c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase));
            if (i < 0)
                throw new IndexOutOfRangeException(name);
            return i;
        }

        public void Close()
        {
            // Disposing the file ends reading, so Read must not be called after Close or Dispose.
            _file.Dispose();
            IsClosed = true;
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// The members below are not provided and throw if called.
        /// </summary>
        public int Depth { get { throw new NotSupportedException(); } }
        public int RecordsAffected { get { throw new NotSupportedException(); } }
        public bool NextResult() { throw new NotSupportedException(); }
        public DataTable GetSchemaTable() { throw new NotSupportedException(); }
        public string GetString(int i) { throw new NotSupportedException(); }
        public Type GetFieldType(int i) { throw new NotSupportedException(); }
        public string GetDataTypeName(int i) { throw new NotSupportedException(); }
        public int GetValues(object[] values) { throw new NotSupportedException(); }
        public bool GetBoolean(int i) { throw new NotSupportedException(); }
        public byte GetByte(int i) { throw new NotSupportedException(); }
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) { throw new NotSupportedException(); }
        public char GetChar(int i) { throw new NotSupportedException(); }
        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) { throw new NotSupportedException(); }
        public IDataReader GetData(int i) { throw new NotSupportedException(); }
        public DateTime GetDateTime(int i) { throw new NotSupportedException(); }
        public decimal GetDecimal(int i) { throw new NotSupportedException(); }
        public double GetDouble(int i) { throw new NotSupportedException(); }
        public float GetFloat(int i) { throw new NotSupportedException(); }
        public Guid GetGuid(int i) { throw new NotSupportedException(); }
        public short GetInt16(int i) { throw new NotSupportedException(); }
        public int GetInt32(int i) { throw new NotSupportedException(); }
        public long GetInt64(int i) { throw new NotSupportedException(); }
    }
}
