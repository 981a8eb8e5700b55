// Replacement for UsefulDotNet's Milliseconds unit (not served here): a time span in milliseconds.
using System.Globalization;

namespace UsefulDotNet.Unit;

public readonly struct Milliseconds : IComparable<Milliseconds>, IComparable, IEquatable<Milliseconds>, IFormattable
{
    public static readonly Milliseconds Zero = new(0);
    public static readonly Milliseconds One = new(1);
    public static readonly Milliseconds Invalid = new(double.NaN);

    public Milliseconds(double value)
    {
        InternalValue = value;
    }

    public double InternalValue { get; }

    public TimeSpan TimeSpan => TimeSpan.FromMilliseconds(InternalValue);

    public static Milliseconds FromMS(double value) => new(value);

    public Milliseconds Floor() => new(Math.Floor(InternalValue));

    public Milliseconds Abs() => new(Math.Abs(InternalValue));

    public static implicit operator Milliseconds(int value) => new(value);

    public static implicit operator Milliseconds(TimeSpan value) => new(value.TotalMilliseconds);

    public static explicit operator double(Milliseconds value) => value.InternalValue;

    public static explicit operator TimeSpan(Milliseconds value) => TimeSpan.FromMilliseconds(value.InternalValue);

    public static Milliseconds operator +(Milliseconds a, Milliseconds b) => new(a.InternalValue + b.InternalValue);

    public static Milliseconds operator -(Milliseconds a, Milliseconds b) => new(a.InternalValue - b.InternalValue);

    public static Milliseconds operator -(Milliseconds a) => new(-a.InternalValue);

    public static Milliseconds operator *(Milliseconds a, Milliseconds b) => new(a.InternalValue * b.InternalValue);

    public static Milliseconds operator *(Milliseconds a, double b) => new(a.InternalValue * b);

    public static Milliseconds operator *(double a, Milliseconds b) => new(a * b.InternalValue);

    public static Milliseconds operator /(Milliseconds a, Milliseconds b) => new(a.InternalValue / b.InternalValue);

    public static Milliseconds operator /(Milliseconds a, double b) => new(a.InternalValue / b);

    public static Milliseconds operator /(Milliseconds a, int b) => new(a.InternalValue / b);

    public static Milliseconds operator %(Milliseconds a, Milliseconds b) => new(a.InternalValue % b.InternalValue);

    // Invalid (NaN) equals Invalid, so callers can test for the sentinel
    public static bool operator ==(Milliseconds a, Milliseconds b) => a.Equals(b);

    public static bool operator !=(Milliseconds a, Milliseconds b) => !a.Equals(b);

    public static bool operator <(Milliseconds a, Milliseconds b) => a.InternalValue < b.InternalValue;

    public static bool operator >(Milliseconds a, Milliseconds b) => a.InternalValue > b.InternalValue;

    public static bool operator <=(Milliseconds a, Milliseconds b) => a.InternalValue <= b.InternalValue;

    public static bool operator >=(Milliseconds a, Milliseconds b) => a.InternalValue >= b.InternalValue;

    public int CompareTo(Milliseconds other) => InternalValue.CompareTo(other.InternalValue);

    public int CompareTo(object? obj) => obj is Milliseconds other ? CompareTo(other) : 1;

    public bool Equals(Milliseconds other) => InternalValue.Equals(other.InternalValue);

    public override bool Equals(object? obj) => obj is Milliseconds other && Equals(other);

    public override int GetHashCode() => InternalValue.GetHashCode();

    public string ToString(string? format, IFormatProvider? formatProvider) => InternalValue.ToString(format, formatProvider);

    public string ToString(string? format) => InternalValue.ToString(format, CultureInfo.CurrentCulture);

    public override string ToString() => $"{InternalValue} ms";
}
