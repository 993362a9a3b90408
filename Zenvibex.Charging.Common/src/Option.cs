/*
 * Holds a value or nothing. Option.None converts implicitly to an empty Option of any T, and any T
 * converts implicitly to a present one.
 */
namespace Zenvibex.Charging.Common
{

    public static partial class Option
    {
        public enum NoneType { Value }

        public const NoneType None = NoneType.Value;

        public static Option<T> Some<T>(T value) => new Option<T>(value, true);

        /// <summary>
        /// Only From turns null into an empty option; Some and the implicit conversion keep null as
        /// a present value.
        /// </summary>
        public static Option<T> From<T>(T value) where T : class => (value == null) ? new Option<T>(default(T), false) : new Option<T>(value, true);


    }

    /// <summary>
    /// default(Option&lt;T&gt;) has HasValue false, so it equals None.
    /// </summary>
    public struct Option<T>
    {
        public static readonly Option<T> None = Option.None;

        private readonly T _value;
        public readonly bool HasValue;
        public T Value
        {
            get
            {
                // Reading an empty option throws; Or returns a fallback instead.
                if (!HasValue)
                {
                    throw new System.NullReferenceException("Empty Option<> access");
                }

                return _value;
            }
        }

        internal Option(T value, bool hasValue)
        {
            _value = value;
            HasValue = hasValue;
        }

        public static implicit operator Option<T>(T value) => new Option<T>(value, true);

        public static implicit operator Option<T>(Option.NoneType none) => new Option<T>(default(T), false);

        public T Or(T defaultValue)
        {
            if (!HasValue)
            {
                return defaultValue;
            }
            return _value;
        }

        public override string ToString()
        {
            if (!HasValue)
            {
                return "(none)";
            }

            T value = _value;
            // A present null value is shown as "(null)".
            return value == null ? "(null)" : value.ToString();
        }
    }

}
