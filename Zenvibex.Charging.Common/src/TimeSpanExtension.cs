namespace Zenvibex.Charging.Common
{
  using System;

  /// <summary>
  /// TimeSpan rounding extensions.
  /// </summary>
  public static class TimeSpanExtension
  {
    /// <summary>
    /// Normalizes the specified time interval by aligning it down to a multiple of the specified period.
    /// </summary>
    /// <param name="span">The time interval to normalize.</param>
    /// <param name="period">The period.</param>
    /// <returns>A <see cref="TimeSpan"/> that represents the normalized time interval.</returns>
    public static TimeSpan AlignedDown(this TimeSpan span, TimeSpan period)
    {
      // For 7 s with period 5 s: 7 minus 2 gives 5 s. A zero period throws DivideByZeroException.
      return span - span.Remainder(period);
    }

    /// <summary>
    /// Normalizes the specified time interval by aligning it up to a multiple of the specified period.
    /// </summary>
    /// <param name="span">The time interval to normalize.</param>
    /// <param name="period">The period.</param>
    /// <returns>A <see cref="TimeSpan"/> that represents the normalized time interval.</returns>
    public static TimeSpan AlignedUp(this TimeSpan span, TimeSpan period)
    {
      // An exact multiple stays as it is: 10 s with period 5 s gives 10 s, 7 s gives 10 s.
      return span + span.Remaining(period);
    }

    /// <summary>
    /// Gets the time interval remaining after aligning down to a multiple of the specified period.
    /// </summary>
    /// <param name="span">The time interval.</param>
    /// <param name="period">The period.</param>
    /// <returns>
    /// The <see cref="TimeSpan"/> that represents the time interval remaining after aligning down
    /// to a multiple of the specified period.
    /// </returns>
    public static TimeSpan Remainder(this TimeSpan span, TimeSpan period)
    {
      // Ticks remainder takes the sign of span, so -7 s with period 5 s gives -2 s.
      return new TimeSpan(span.Ticks % period.Ticks);
    }

    /// <summary>
    /// Gets the time interval remaining until reaching the nearest multiple of the specified period.
    /// </summary>
    /// <param name="span">The time interval.</param>
    /// <param name="period">The period.</param>
    /// <returns>
    /// The <see cref="TimeSpan"/> that represents the time interval remaining until reaching the
    /// nearest multiple of the specified period.
    /// </returns>
    public static TimeSpan Remaining(this TimeSpan span, TimeSpan period)
    {
      var remainder = span.Remainder(period);
      // E.g. 7 s with period 5 s leaves 3 s; exactly on a multiple leaves zero.
      return remainder == TimeSpan.Zero ? TimeSpan.Zero : period - remainder;
    }

    /// <summary>
    /// Strips the milliseconds. 
    /// </summary>
    /// <param name="time">The time.</param>
    /// <returns>TimeSpan stripped of fractional seconds (rounded down).</returns>
    public static TimeSpan StripMilliseconds(this TimeSpan time)
    {
      return new TimeSpan(time.Days, time.Hours, time.Minutes, time.Seconds);
    }
  }
}
