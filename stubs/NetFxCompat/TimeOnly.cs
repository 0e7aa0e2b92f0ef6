// Stand-in for .NET's System.TimeOnly on net48: only the members the project calls.
namespace System;

/// <summary>A time of day.</summary>
public readonly struct TimeOnly
{
    private readonly TimeSpan _hora;

    public TimeOnly(int hour, int minute, int second = 0) => _hora = new TimeSpan(hour, minute, second);

    public static TimeOnly MinValue => default;

    public TimeSpan ToTimeSpan() => _hora;
}
