/*
 * Lets threads share one value without torn or stale reads. Atomic<T> guards any type with a lock
 * on the instance itself, while the int-backed classes use Interlocked on a private int field
 * instead. In each class Value is the synchronized path; RawValue reads and writes the same
 * storage directly, with no lock or fence. AtomicFloat keeps the float's bit pattern in an int,
 * since the Interlocked calls here operate on int.
 */
using System;
using System.Threading;

namespace Zenvibex.Charging.Common
{
    public class Atomic<T>
    {
        /// <summary>
        /// Lock is the instance itself, so lock (x.Lock) around several RawValue reads and writes
        /// makes that whole update exclusive with Value.
        /// </summary>
        public object Lock => this;
        public T RawValue { get; set; }

        public T Value
        {
            get { lock (Lock) { return RawValue; } }
            set { lock (Lock) { RawValue = value; } }
        }

        public Atomic(T value = default)
        {
            RawValue = value;
        }
    }

    public class AtomicBool
    {
        private int _value;

        public bool RawValue
        {
            get => _value != 0;
            set => _value = value ? 1 : 0;
        }

        public bool Value
        {
            // Compare-exchange of 0 against 0 either writes 0 over 0 or writes nothing, so it acts
            // as a fenced read that never changes the value.
            get => Interlocked.CompareExchange(ref _value, 0, 0) != 0;
            set => Interlocked.Exchange(ref _value, value ? 1 : 0);
        }

        public AtomicBool(bool value = false)
        {
            _value = value ? 1 : 0;
        }
    }

    public class AtomicInt
    {
        private int _value;

        public int RawValue
        {
            get => _value;
            set => _value = value;
        }

        public int Value
        {
            get => Interlocked.CompareExchange(ref _value, 0, 0);
            set => Interlocked.Exchange(ref _value, value);
        }

        public AtomicInt(int value = 0)
        {
            _value = value;
        }
    }

    public class AtomicFloat
    {
        private int _value;

        public float RawValue
        {
            get => Int32ToSingle(_value);
            set => _value = SingleToInt32(value);
        }

        public float Value
        {
            get => Int32ToSingle(Interlocked.CompareExchange(ref _value, 0, 0));
            set => Interlocked.Exchange(ref _value, SingleToInt32(value));
        }

        public AtomicFloat(float value = 0f)
        {
            _value = SingleToInt32(value);
        }

        /// <summary>
        /// Copies the float's four bytes into an int unchanged, so converting back restores the
        /// exact value, NaN payloads included.
        /// </summary>
        private static int SingleToInt32(float value)
            => BitConverter.ToInt32(BitConverter.GetBytes(value), 0);

        private static float Int32ToSingle(int value)
            => BitConverter.ToSingle(BitConverter.GetBytes(value), 0);
    }

    public class AtomicRef<T> where T : class
    {
        private T _value;

        public T RawValue
        {
            get => _value;
            set => _value = value;
        }

        public T Value
        {
            // Exchanging null for null leaves the reference as it was, so this is a fenced read.
            get => Interlocked.CompareExchange(ref _value, default, default);
            set => Interlocked.Exchange(ref _value, value);
        }

        public AtomicRef(T value = null)
        {
            _value = value;
        }
    }
}
