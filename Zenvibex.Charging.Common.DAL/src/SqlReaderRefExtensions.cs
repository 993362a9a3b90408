/*
 * Gives SqlReader a ref form of each Read overload for callers whose target already holds a value.
 * Each overload forwards to the reader's out form, so the old value is never read and is always
 * replaced by whatever that call assigns.
 */
using System;

namespace Zenvibex.Charging.Common.DAL
{
    /// <summary>
    /// The Read(ref ...) form the repositories call: reads the next column into a field that
    /// already holds a value, through SqlReader's Read(out ...).
    /// </summary>
    public static class SqlReaderRefExtensions
    {
        /// <summary>
        /// reader.Read(out value) binds to SqlReader's own out overload, since an instance method
        /// is chosen before an extension, so these forwarders do not call themselves.
        /// </summary>
        public static void Read(this SqlReader reader, ref bool value) => reader.Read(out value);
        public static void Read(this SqlReader reader, ref bool? value) => reader.Read(out value);
        public static void Read(this SqlReader reader, ref int value) => reader.Read(out value);
        public static void Read(this SqlReader reader, ref int? value) => reader.Read(out value);
        public static void Read(this SqlReader reader, ref uint value) => reader.Read(out value);
        public static void Read(this SqlReader reader, ref uint? value) => reader.Read(out value);
        public static void Read(this SqlReader reader, ref long value) => reader.Read(out value);
        public static void Read(this SqlReader reader, ref long? value) => reader.Read(out value);
        public static void Read(this SqlReader reader, ref ulong value) => reader.Read(out value);
        public static void Read(this SqlReader reader, ref ulong? value) => reader.Read(out value);
        public static void Read(this SqlReader reader, ref float value) => reader.Read(out value);
        public static void Read(this SqlReader reader, ref float? value) => reader.Read(out value);
        public static void Read(this SqlReader reader, ref double value) => reader.Read(out value);
        public static void Read(this SqlReader reader, ref double? value) => reader.Read(out value);
        public static void Read(this SqlReader reader, ref string value) => reader.Read(out value);
        public static void Read(this SqlReader reader, ref DateTime value) => reader.Read(out value);
        public static void Read(this SqlReader reader, ref DateTime? value) => reader.Read(out value);
        public static void Read(this SqlReader reader, ref TimeSpan value) => reader.Read(out value);
        public static void Read(this SqlReader reader, ref TimeSpan? value) => reader.Read(out value);
        /// <summary>
        /// The struct constraint lets TEnum? be a nullable type in the next overload; for int and
        /// the other types above, the non-generic overloads are picked over these generic ones.
        /// </summary>
        public static void Read<TEnum>(this SqlReader reader, ref TEnum value) where TEnum : struct => reader.Read(out value);
        public static void Read<TEnum>(this SqlReader reader, ref TEnum? value) where TEnum : struct => reader.Read(out value);
    }
}
