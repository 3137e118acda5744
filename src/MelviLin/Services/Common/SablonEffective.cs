using DrasaRixDB.Models.User.DTOs;

namespace MelviLin.Services.Common;

public static class SablonEffective
{
    /// <summary>
    /// The budget templates in force during <paramref name="year"/>. On each day of the year a
    /// unit's own template valid that day wins over the standard one (UnitId null); among several
    /// valid templates of the same owner the one that started last wins (then the higher Id).
    /// A template is returned when it wins on at least one day, so a mid-year change of version
    /// returns both versions. Ordered by start date.
    /// </summary>
    public static List<SablonBugetDTO> Select(List<SablonBugetDTO> all, int year)
    {
        var from = new DateOnly(year, 1, 1);
        var to = new DateOnly(year, 12, 31);

        var inYear = (all ?? new List<SablonBugetDTO>())
            .Where(s => s.DataValabilDeLa <= to && (s.DataValabilPanaLa == null || s.DataValabilPanaLa >= from))
            .ToList();
        var standard = inYear.Where(s => s.UnitId == null).ToList();

        // Each unit is resolved against the standard templates on its own; with no unit
        // templates only the standard ones compete.
        var owners = inYear.Where(s => s.UnitId != null).Select(s => s.UnitId).Distinct().ToList();
        if (owners.Count == 0)
            owners.Add(null);

        var chosen = new HashSet<SablonBugetDTO>();
        foreach (var unitId in owners)
        {
            var own = unitId == null ? new List<SablonBugetDTO>() : inYear.Where(s => s.UnitId == unitId).ToList();
            for (var day = from; day <= to; day = day.AddDays(1))
            {
                var winner = ValidOn(own, day) ?? ValidOn(standard, day);
                if (winner != null)
                    chosen.Add(winner);
            }
        }

        return inYear.Where(chosen.Contains)
            .OrderBy(s => s.DataValabilDeLa)
            .ThenBy(s => s.UnitId.HasValue)
            .ThenBy(s => s.Id)
            .ToList();
    }

    private static SablonBugetDTO ValidOn(List<SablonBugetDTO> templates, DateOnly day) =>
        templates
            .Where(s => s.DataValabilDeLa <= day && (s.DataValabilPanaLa == null || s.DataValabilPanaLa >= day))
            .OrderByDescending(s => s.DataValabilDeLa)
            .ThenByDescending(s => s.Id)
            .FirstOrDefault();
}
