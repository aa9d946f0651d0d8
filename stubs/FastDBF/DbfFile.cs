// Stands in for FastDBF (SocialExplorer.IO.FastDBF): a small reader of dBASE III (.dbf) files,
// written from the file format for PolisReader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SocialExplorer.IO.FastDBF
{
    /// <summary>A field of the table: its name, type letter (C, N, D, L…) and width.</summary>
    public class DbfColumn
    {
        internal DbfColumn(string name, char columnType, int length, int decimalCount, int offset)
        {
            Name = name;
            ColumnType = columnType;
            Length = length;
            DecimalCount = decimalCount;
            Offset = offset;
        }

        public string Name { get; }
        public char ColumnType { get; }
        public int Length { get; }
        public int DecimalCount { get; }

        /// <summary>Where the field starts in a record, after the deletion flag.</summary>
        internal int Offset { get; }
    }

    public class DbfHeader
    {
        internal DbfHeader(int recordCount, int headerLength, int recordLength, IList<DbfColumn> columns)
        {
            RecordCount = recordCount;
            HeaderLength = headerLength;
            RecordLength = recordLength;
            Columns = columns;
        }

        public int RecordCount { get; }
        public int HeaderLength { get; }
        public int RecordLength { get; }
        public IList<DbfColumn> Columns { get; }

        /// <summary>The column's position by name, ignoring case, or -1.</summary>
        public int FindColumn(string name)
        {
            for (int i = 0; i < Columns.Count; i++)
                if (string.Equals(Columns[i].Name, name, StringComparison.OrdinalIgnoreCase))
                    return i;
            return -1;
        }
    }

    public class DbfRecord
    {
        private readonly DbfHeader _header;
        private readonly Encoding _encoding;
        private readonly byte[] _data;

        internal DbfRecord(DbfHeader header, Encoding encoding, byte[] data)
        {
            _header = header;
            _encoding = encoding;
            _data = data;
        }

        /// <summary>Marked '*' in the file: deleted, but still stored.</summary>
        public bool IsDeleted { get { return _data[0] == '*'; } }

        /// <summary>The field's text without its padding spaces (dates as yyyyMMdd).</summary>
        public string this[int column]
        {
            get
            {
                var field = _header.Columns[column];
                return _encoding.GetString(_data, field.Offset, field.Length).Trim(' ', '\0');
            }
        }
    }

    /// <summary>
    /// Opens a .dbf file and reads its header and field descriptors; ReadNext then gives the
    /// records one by one. Text is decoded by the code page the file's language byte names
    /// (866 when it names none).
    /// </summary>
    public class DbfFile : IDisposable
    {
        private readonly Stream _stream;
        private int _read;

        public DbfFile(string path)
        {
            _stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                var start = ReadBytes(32);
                // dBASE III and its successors keep 3 in the low bits of the version byte.
                if ((start[0] & 0x07) != 3)
                    throw new InvalidDataException("Not a dBASE file: " + path);
                int recordCount = BitConverter.ToInt32(start, 4);
                int headerLength = BitConverter.ToUInt16(start, 8);
                int recordLength = BitConverter.ToUInt16(start, 10);
                Encoding = CodePage(start[29]);

                var columns = new List<DbfColumn>();
                int offset = 1;
                for (int position = 32; ; position += 32)
                {
                    int first = _stream.ReadByte();
                    if (first == 0x0D)
                        break;
                    if (first < 0 || position + 32 >= headerLength)
                        throw new InvalidDataException("Damaged field list: " + path);
                    var descriptor = new byte[32];
                    descriptor[0] = (byte)first;
                    ReadBytes(31).CopyTo(descriptor, 1);
                    int nameLength = Array.IndexOf(descriptor, (byte)0, 0, 11);
                    var name = Encoding.ASCII.GetString(descriptor, 0, nameLength < 0 ? 11 : nameLength);
                    columns.Add(new DbfColumn(name, (char)descriptor[11], descriptor[16], descriptor[17], offset));
                    offset += descriptor[16];
                }
                if (columns.Count == 0 || offset != recordLength || recordCount < 0
                    || _stream.Length < headerLength + (long)recordCount * recordLength)
                    throw new InvalidDataException("Damaged header: " + path);
                Header = new DbfHeader(recordCount, headerLength, recordLength, columns);
                _stream.Position = headerLength;
            }
            catch
            {
                _stream.Dispose();
                throw;
            }
        }

        public DbfHeader Header { get; }

        public Encoding Encoding { get; }

        /// <summary>The next record (deleted ones included), or null after the last.</summary>
        public DbfRecord ReadNext()
        {
            if (_read == Header.RecordCount)
                return null;
            _read++;
            return new DbfRecord(Header, Encoding, ReadBytes(Header.RecordLength));
        }

        public void Dispose()
        {
            _stream.Dispose();
        }

        private byte[] ReadBytes(int count)
        {
            var buffer = new byte[count];
            int done = 0;
            while (done < count)
            {
                int n = _stream.Read(buffer, done, count - done);
                if (n == 0)
                    throw new EndOfStreamException();
                done += n;
            }
            return buffer;
        }

        private static Encoding CodePage(byte languageDriver)
        {
            switch (languageDriver)
            {
                case 0x57:
                case 0xC9:
                    return Encoding.GetEncoding(1251);
                default:
                    return Encoding.GetEncoding(866);
            }
        }
    }
}
