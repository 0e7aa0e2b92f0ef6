// Stand-in for .NET's System.DateOnly on net48: only the members the project calls.
using System.Globalization;

namespace System;

/// <summary>A calendar date without a time of day.</summary>
public readonly struct DateOnly : IEquatable<DateOnly>, IComparable<DateOnly>, IFormattable
{
    private readonly DateTime _fecha;

    private DateOnly(DateTime fecha) => _fecha = fecha.Date;

    public DateOnly(int year, int month, int day) : this(new DateTime(year, month, day)) { }

    public int Year => _fecha.Year;
    public int Month => _fecha.Month;
    public int Day => _fecha.Day;

    public static DateOnly FromDateTime(DateTime dateTime) => new(dateTime);

    public DateTime ToDateTime(TimeOnly time) => _fecha + time.ToTimeSpan();

    public DateOnly AddDays(int value) => new(_fecha.AddDays(value));

    public bool Equals(DateOnly other) => _fecha == other._fecha;
    public override bool Equals(object? obj) => obj is DateOnly other && Equals(other);
    public override int GetHashCode() => _fecha.GetHashCode();
    public int CompareTo(DateOnly other) => _fecha.CompareTo(other._fecha);

    public static bool operator ==(DateOnly a, DateOnly b) => a.Equals(b);
    public static bool operator !=(DateOnly a, DateOnly b) => !a.Equals(b);
    public static bool operator <(DateOnly a, DateOnly b) => a._fecha < b._fecha;
    public static bool operator >(DateOnly a, DateOnly b) => a._fecha > b._fecha;
    public static bool operator <=(DateOnly a, DateOnly b) => a._fecha <= b._fecha;
    public static bool operator >=(DateOnly a, DateOnly b) => a._fecha >= b._fecha;

    /// <summary>
    /// .NET's DateOnly.ToString() uses the current culture's short date pattern; this stub always
    /// gives invariant yyyy-MM-dd, and a null format below does the same.
    /// </summary>
    public override string ToString() => _fecha.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public string ToString(string? format, IFormatProvider? formatProvider)
        => _fecha.ToString(format ?? "yyyy-MM-dd", formatProvider);
}
