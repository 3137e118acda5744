namespace MelviLin.Services.Common;

public static class ContabilitatePerioade
{
    /// <summary>
    /// True when the validity intervals (start year, end year or null for open-ended) together
    /// cover every year from <paramref name="from"/> to <paramref name="to"/>; an open-ended
    /// period needs an open-ended interval at its end.
    /// </summary>
    public static bool Acopera(IEnumerable<(short DeLa, short? PanaLa)> intervals, short from, short? to)
    {
        if (to.HasValue && to.Value < from)
            return true;

        // The first year not yet covered.
        int need = from;
        foreach (var (deLa, panaLa) in intervals.OrderBy(i => i.DeLa))
        {
            if (deLa > need)
                return false;
            if (panaLa == null)
                return true;
            if (panaLa.Value >= need)
                need = panaLa.Value + 1;
            if (to.HasValue && need > to.Value)
                return true;
        }

        return false;
    }
}
