namespace MelviLin.Services.Common;

public static class DateTimeExtensions
{
    /// <summary>
    /// Local values are converted to UTC; values of unspecified kind are taken as already UTC.
    /// </summary>
    public static DateTime AsUtc(this DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };
}
