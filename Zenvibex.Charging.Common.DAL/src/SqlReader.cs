/*
 * Reads a result row column by column through a cursor. Read() moves to the next row and resets
 * the column index to zero, and each Read(out ...) overload takes the current column and advances
 * the index by one. Callers must therefore call the overloads in the order of the SELECT's
 * columns, and call Read() before the first value of each row. The conversions mirror
 * SqlCommand.AddParameter, so TimeSpans and enums written through it come back as the same types.
 */
using System;
using System.Data.SQLite;

namespace Zenvibex.Charging.Common.DAL
{
    public class SqlReader : IDisposable
    {
        /// <summary>
        /// Zero point for TimeSpan values, which are stored as DateTimes relative to it; shared
        /// with SqlCommand.AddParameter.
        /// </summary>
        public static readonly DateTime Epoch = new DateTime(1970, 1, 1);
        private readonly SQLiteDataReader _reader;
        /// <summary>
        /// Index of the next column to read in the current row.
        /// </summary>
        private int _parameterIndex;

        internal SqlReader(SQLiteDataReader reader)
        {
            _reader = reader;
        }

        /// <summary>
        /// Releases only the wrapped data reader; the command and connection belong to the
        /// SqlCommand that created it.
        /// </summary>
        public void Dispose()
        {
            ((IDisposable)_reader).Dispose();
        }

        /// <summary>
        /// Advances the reader to the next record.
        /// </summary>
        /// <returns>
        /// true if there are more rows otherwise, false.
        /// </returns>
        public bool Read()
        {
            _parameterIndex = 0;
            return _reader.Read();
        }

        /// <summary>
        /// Non-nullable overloads do not test IsDBNull; the nullable overloads return null for a
        /// NULL column instead.
        /// </summary>
        public void Read(out bool value)
        {
            value = _reader.GetBoolean(_parameterIndex);
            _parameterIndex++;
        }

        public void Read(out bool? value)
        {
            value = _reader.IsDBNull(_parameterIndex) ? (bool?) null : _reader.GetBoolean(_parameterIndex);
            _parameterIndex++;
        }

        public void Read(out int value)
        {
            value = _reader.GetInt32(_parameterIndex);
            _parameterIndex++;
        }

        public void Read(out int? value)
        {
            value = _reader.IsDBNull(_parameterIndex) ? (int?)null : _reader.GetInt32(_parameterIndex);
            _parameterIndex++;
        }

        /// <summary>
        /// Reinterprets the stored signed value: in the default unchecked context, a stored -1
        /// reads as 4294967295.
        /// </summary>
        public void Read(out uint value)
        {
            value = (uint)_reader.GetInt32(_parameterIndex);
            _parameterIndex++;
        }

        public void Read(out uint? value)
        {
            value = _reader.IsDBNull(_parameterIndex) ? (uint?)null : (uint)_reader.GetInt32(_parameterIndex);
            _parameterIndex++;
        }

        public void Read(out long value)
        {
            value = _reader.GetInt64(_parameterIndex);
            _parameterIndex++;
        }

        public void Read(out long? value)
        {
            value = _reader.IsDBNull(_parameterIndex) ? (long?)null : _reader.GetInt64(_parameterIndex);
            _parameterIndex++;
        }

        /// <summary>
        /// Same reinterpretation as for uint: a stored -1 reads as 18446744073709551615.
        /// </summary>
        public void Read(out ulong value)
        {
            value = (ulong)_reader.GetInt64(_parameterIndex);
            _parameterIndex++;
        }

        public void Read(out ulong? value)
        {
            value = _reader.IsDBNull(_parameterIndex) ? (ulong?)null : (ulong)_reader.GetInt64(_parameterIndex);
            _parameterIndex++;
        }

        public void Read(out float value)
        {
            value = _reader.GetFloat(_parameterIndex);
            _parameterIndex++;
        }

        public void Read(out float? value)
        {
            value = _reader.IsDBNull(_parameterIndex) ? (float?)null : _reader.GetFloat(_parameterIndex);
            _parameterIndex++;
        }

        public void Read(out double value)
        {
            value = _reader.GetDouble(_parameterIndex);
            _parameterIndex++;
        }

        public void Read(out double? value)
        {
            value = _reader.IsDBNull(_parameterIndex) ? (double?)null : _reader.GetDouble(_parameterIndex);
            _parameterIndex++;
        }

        public void Read(out string value)
        {
            value = _reader.IsDBNull(_parameterIndex) ? null : _reader.GetString(_parameterIndex);
            _parameterIndex++;
        }

        /// <summary>
        /// The ticks are kept and only the Kind is set to Utc; no time zone conversion is applied.
        /// </summary>
        public void Read(out DateTime value)
        {
            value = _reader.GetDateTime(_parameterIndex);
            value = new DateTime(value.Ticks, DateTimeKind.Utc);
            _parameterIndex++;
        }

        public void Read(out DateTime? value)
        {
            value = _reader.IsDBNull(_parameterIndex) ? (DateTime?)null : _reader.GetDateTime(_parameterIndex);

            if (value != null)
            {
                value = new DateTime(value.Value.Ticks, DateTimeKind.Utc);
            }

            _parameterIndex++;
        }

        /// <summary>
        /// Reverses the TimeSpan binding in SqlCommand: a stored 1970-01-01 01:30:00 reads as 90
        /// minutes.
        /// </summary>
        public void Read(out TimeSpan value)
        {
            value = _reader.GetDateTime(_parameterIndex) - Epoch;
            _parameterIndex++;
        }

        public void Read(out TimeSpan? value)
        {
            value = _reader.IsDBNull(_parameterIndex) ? (TimeSpan?)null : _reader.GetDateTime(_parameterIndex) - Epoch;
            _parameterIndex++;
        }

        /// <summary>
        /// The boxed int can be unboxed only to an enum whose underlying type is int. Because the
        /// constraint allows any struct, any other TEnum compiles but throws InvalidCastException.
        /// </summary>
        public void Read<TEnum>(out TEnum value) where TEnum : struct
        {
            value = (TEnum) (object) _reader.GetInt32(_parameterIndex);
            _parameterIndex++;
        }

        public void Read<TEnum>(out TEnum? value) where TEnum : struct
        {
            value = _reader.IsDBNull(_parameterIndex) ? (TEnum?) null : (TEnum) (object) _reader.GetInt32(_parameterIndex);
            _parameterIndex++;
        }
    }
}
