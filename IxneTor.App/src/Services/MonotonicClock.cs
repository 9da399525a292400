/*
 * Wall-clock UTC is sampled once and then advanced by Stopwatch time, so later system clock
 * changes never move Now.
 */
using System.Diagnostics;

namespace IxneTor.App.Services;

internal static class MonotonicClock
{
    private static readonly DateTimeOffset Origin = DateTimeOffset.UtcNow;
    private static readonly long Tick = Stopwatch.GetTimestamp();
    public static DateTimeOffset Now => Origin + Stopwatch.GetElapsedTime(Tick);
}
