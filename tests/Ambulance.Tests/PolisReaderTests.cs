/*
 * Builds dBASE III files byte by byte and checks how the policy reader maps them to its own column
 * set. The reader must join series and number into SN, skip records marked deleted and return a
 * missing birth date as DBNull. A file it cannot read must make the constructor throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Ambulance.BaseClasses;
using Xunit;

namespace Ambulance.Tests
{
    public class PolisReaderTests
    {
        /// <summary>
        /// Text values are encoded in code page 866, to match the language driver byte written into
        /// the header.
        /// </summary>
        private static readonly Encoding Dos = Encoding.GetEncoding(866);

        /// <summary>
        /// C fields are space-padded text and D is an eight-digit date. The widths sum to 121, so
        /// each record takes 122 bytes including the deletion flag.
        /// </summary>
        private static readonly (string Name, char Type, int Length)[] PolisFields =
        {
            ("POL_SER", 'C', 6), ("POL_NUM", 'C', 16), ("F", 'C', 20), ("I", 'C', 20), ("O", 'C', 20),
            ("W", 'C', 1), ("DR", 'D', 8), ("ADRES", 'C', 30)
        };

        /// <summary>A dBASE III file in code page 866: header, field descriptors, records.</summary>
        private static string WriteDbf((string Name, char Type, int Length)[] fields, params string[][] records)
        {
            var bytes = new List<byte>();
            // The header length is the 32-byte file header, plus 32 bytes for each field
            // descriptor, plus the 0x0D terminator. For the eight policy fields that is 32 + 256 +
            // 1 = 289.
            int headerLength = 32 + 32 * fields.Length + 1;
            int recordLength = 1 + fields.Sum(f => f.Length);
            // The four leading bytes, the four-byte record count and the two two-byte lengths make
            // 12 bytes, and the 20 bytes added next complete the 32-byte header.
            bytes.AddRange(new byte[] { 0x03, 116, 1, 1 });
            // The count includes deleted records, which is why the reader reports 3 for three rows
            // when one of them is deleted.
            bytes.AddRange(BitConverter.GetBytes(records.Length));
            bytes.AddRange(BitConverter.GetBytes((ushort)headerLength));
            bytes.AddRange(BitConverter.GetBytes((ushort)recordLength));
            var rest = new byte[20];
            rest[17] = 0x65; // language driver: DOS 866
            bytes.AddRange(rest);
            foreach (var field in fields)
            {
                var descriptor = new byte[32];
                // The fresh array zero-pads the name, and the type and length go at offsets 11 and
                // 16 of the descriptor.
                Encoding.ASCII.GetBytes(field.Name).CopyTo(descriptor, 0);
                descriptor[11] = (byte)field.Type;
                descriptor[16] = (byte)field.Length;
                bytes.AddRange(descriptor);
            }
            bytes.Add(0x0D);
            foreach (var record in records)
            {
                // The first value is the deletion flag: " " or "*".
                bytes.AddRange(Dos.GetBytes(record[0]));
                for (int i = 0; i < fields.Length; i++)
                    bytes.AddRange(Dos.GetBytes(record[i + 1].PadRight(fields[i].Length)));
            }
            // 0x1A marks the end of the file after the last record.
            bytes.Add(0x1A);
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, bytes.ToArray());
            return path;
        }

        [Fact]
        public void GivesThePolisColumnsAndSkipsDeletedRecords()
        {
            var path = WriteDbf(PolisFields,
                new[] { " ", "ХХА", "1234567890", "Иванов", "Иван", "Петрович", "М", "19800517", "г. Курган, ул. Ленина, 1" },
                new[] { "*", "ЕЕЕ", "1111", "Удалён", "Удалён", "", "Ж", "19900101", "" },
                new[] { " ", "", "4512345678901234", "Петрова", "Анна", "", "Ж", "", "" });
            try
            {
                using (var reader = new PolisReader(path))
                {
                    Assert.Equal(3, reader.RecordsCount);
                    Assert.Equal(new[] { "SN", "FAMILY", "NAME", "FATHER", "SEX", "BIRTHDAY", "ADRES" },
                        Enumerable.Range(0, reader.FieldCount).Select(reader.GetName));

                    Assert.True(reader.Read());
                    // The series and number are joined with a space, and the date comes back as
                    // short date text in the current culture.
                    Assert.Equal(new object[] { "ХХА 1234567890", "Иванов", "Иван", "Петрович", "М",
                            new DateTime(1980, 5, 17).ToShortDateString(), "г. Курган, ул. Ленина, 1" },
                        Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue));

                    // The deleted record is passed over; no series gives " number", as the lookup joins it.
                    Assert.True(reader.Read());
                    Assert.Equal(" 4512345678901234", reader["SN"]);
                    Assert.Equal("Петрова", reader["FAMILY"]);
                    // An empty DR field reads as DBNull rather than as an empty string.
                    Assert.True(reader.IsDBNull(reader.GetOrdinal("BIRTHDAY")));

                    Assert.False(reader.Read());
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ThrowsOnAFileItCannotRead()
        {
            var text = Path.GetTempFileName();
            File.WriteAllText(text, "SN;FAMILY;NAME\r\nХХА 1;Иванов;Иван\r\n");
            // A file that lacks the DR field and has no records must still be refused, so the
            // reader has to check the field set, not just the data.
            var withoutBirthDate = WriteDbf(PolisFields.Where(f => f.Name != "DR").ToArray());
            try
            {
                // A semicolon-separated text file is not a dBASE file and must be refused as well.
                Assert.ThrowsAny<Exception>(() => new PolisReader(text));
                Assert.ThrowsAny<Exception>(() => new PolisReader(withoutBirthDate));
            }
            finally
            {
                File.Delete(text);
                File.Delete(withoutBirthDate);
            }
        }
    }
}
