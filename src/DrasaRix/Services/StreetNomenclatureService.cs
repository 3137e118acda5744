// Files (JSON, UTF-8) in <AppContext.BaseDirectory>/Nomenclatures: judete.json {"rand":[{COD, DENUMIRE}]}, localitati_<COD judet>.json {"rand":[{COD, DENUMIRE, COD_SIRUTA}]}, strazi_<COD judet>.json {"rand":[{COD, COD_LOCALITATE, TIP, DENUMIRE}]}.
using System.Globalization;
using System.Text;
using System.Text.Json;
using DrasaRixDB.Models.ContextGeneral;

namespace DrasaRix.Services;

public class StreetNomenclatureService
{
    public class Nomenclator<T>
    {
        public List<T> rand { get; set; }
    }

    public class RandJudet
    {
        public int COD { get; set; }

        public string DENUMIRE { get; set; }
    }

    public class RandLocalitate
    {
        public int COD { get; set; }

        public string DENUMIRE { get; set; }

        public long COD_SIRUTA { get; set; }

        // Filled only when ExtrageNomLocalitati is asked for streets.
        public List<RandStrada> strazi { get; set; }
    }

    public class RandStrada
    {
        public int COD { get; set; }

        public int COD_LOCALITATE { get; set; }

        public string TIP { get; set; }

        public string DENUMIRE { get; set; }
    }

    // Street types as written in addresses (normalized), with the full type used in the files.
    private static readonly (string Written, string Type)[] StreetTypes =
    {
        ("STRADA", "STRADA"), ("STR", "STRADA"),
        ("BULEVARDUL", "BULEVARDUL"), ("BD", "BULEVARDUL"), ("BDUL", "BULEVARDUL"), ("B DUL", "BULEVARDUL"),
        ("CALEA", "CALEA"), ("PIATA", "PIATA"), ("P TA", "PIATA"), ("ALEEA", "ALEEA"), ("AL", "ALEEA"),
        ("SOSEAUA", "SOSEAUA"), ("SOS", "SOSEAUA"), ("SPLAIUL", "SPLAIUL"), ("SPL", "SPLAIUL"),
        ("INTRAREA", "INTRAREA"), ("INTR", "INTRAREA")
    };

    private static readonly string[] CountyPrefixes = { "JUDETUL", "JUD", "MUNICIPIUL", "MUN" };

    private static readonly string[] SettlementPrefixes = { "MUNICIPIUL", "MUN", "ORASUL", "ORAS", "COMUNA", "COM", "SATUL", "SAT" };

    public Nomenclator<RandJudet> ExtrageNomJudete()
    {
        return Read<RandJudet>("judete.json");
    }

    /// <summary>
    /// The localities of a county, by its numeric county code. With <paramref name="cuStrazi"/> each
    /// locality also gets its streets. Throws FileNotFoundException when the county has no file.
    /// </summary>
    public Nomenclator<RandLocalitate> ExtrageNomLocalitati(string countyCode, bool cuStrazi)
    {
        // Only a plain number reaches the file name.
        if (!int.TryParse(countyCode?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var code))
            throw new FileNotFoundException($"No locality nomenclature for county '{countyCode}'.");

        var localities = Read<RandLocalitate>($"localitati_{code}.json");
        if (!cuStrazi || localities.rand == null)
            return localities;

        var streetsFile = FilePath($"strazi_{code}.json");
        var streets = File.Exists(streetsFile) ? Read<RandStrada>($"strazi_{code}.json").rand : null;
        var byLocality = (streets ?? new List<RandStrada>()).ToLookup(s => s.COD_LOCALITATE);
        foreach (var locality in localities.rand)
            locality.strazi = byLocality[locality.COD].ToList();

        return localities;
    }

    /// <summary>
    /// Fills the county, settlement and street codes that are missing (null or 0) from the names,
    /// for Romanian addresses. Codes already set are kept and used to look up the next level.
    /// Returns true when every level that has a name or code ends up with a code.
    /// </summary>
    public bool TryResolveRomanianCodes(AddressDTO address)
    {
        if (address == null)
            return false;

        var country = Normalize(address.Country);
        if (country.Length > 0 && country != "ROMANIA" && country != "RO")
            return false;

        try
        {
            if (IsMissing(address.CountyCode))
            {
                var countyName = StripPrefix(Normalize(address.County), CountyPrefixes);
                var county = countyName.Length == 0
                    ? null
                    : (ExtrageNomJudete().rand ?? new List<RandJudet>())
                        .FirstOrDefault(c => Normalize(c.DENUMIRE) == countyName);
                if (county != null)
                    address.CountyCode = county.COD;
            }

            if (IsMissing(address.CountyCode))
                return false;

            var wantsStreet = !string.IsNullOrWhiteSpace(address.Street) || !IsMissing(address.StreetCode);
            if (!IsMissing(address.SettlementCode) && (!IsMissing(address.StreetCode) || !wantsStreet))
                return true;

            var localities = ExtrageNomLocalitati(address.CountyCode.Value.ToString(CultureInfo.InvariantCulture), true).rand
                             ?? new List<RandLocalitate>();

            if (IsMissing(address.SettlementCode))
            {
                var settlementName = StripPrefix(Normalize(address.Settlement), SettlementPrefixes);
                var settlement = settlementName.Length == 0
                    ? null
                    : localities.FirstOrDefault(l => Normalize(l.DENUMIRE) == settlementName);
                if (settlement == null)
                    return false;

                address.SettlementCode = settlement.COD;
            }

            if (!wantsStreet)
                return true;

            if (IsMissing(address.StreetCode))
            {
                var streets = localities.FirstOrDefault(l => l.COD == address.SettlementCode)?.strazi ?? new List<RandStrada>();
                var street = FindStreet(streets, address.Street);
                if (street == null)
                    return false;

                address.StreetCode = street.COD;
            }

            return true;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static RandStrada FindStreet(List<RandStrada> streets, string name)
    {
        var wanted = Normalize(name);
        if (wanted.Length == 0)
            return null;

        var full = streets.Where(s => Normalize(s.TIP + " " + s.DENUMIRE) == wanted).ToList();
        if (full.Count == 1)
            return full[0];

        // An abbreviated type ("Str.", "Bd.") is compared as the full type; without a type the name
        // alone must be unique in the locality (a "Bulevardul" and a "Piața" can share it).
        foreach (var (written, type) in StreetTypes)
        {
            if (!wanted.StartsWith(written + " ", StringComparison.Ordinal))
                continue;

            var rest = wanted.Substring(written.Length + 1);
            var typed = streets.Where(s => Normalize(s.TIP) == type && Normalize(s.DENUMIRE) == rest).ToList();
            return typed.Count == 1 ? typed[0] : null;
        }

        var bare = streets.Where(s => Normalize(s.DENUMIRE) == wanted).ToList();
        return bare.Count == 1 ? bare[0] : null;
    }

    private static Nomenclator<T> Read<T>(string fileName)
    {
        var json = File.ReadAllText(FilePath(fileName));
        return JsonSerializer.Deserialize<Nomenclator<T>>(json) ?? new Nomenclator<T>();
    }

    private static string FilePath(string fileName)
    {
        return Path.Combine(AppContext.BaseDirectory, "Nomenclatures", fileName);
    }

    private static bool IsMissing(int? code)
    {
        return code == null || code == 0;
    }

    /// <summary>
    /// Upper case without diacritics (ș and ş alike), with hyphens and dots read as spaces and
    /// runs of spaces collapsed, so "Cluj Napoca" matches "CLUJ-NAPOCA".
    /// </summary>
    private static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "";

        var builder = new StringBuilder(value.Length);
        foreach (var c in value.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                continue;

            builder.Append(c == '-' || c == '.' || char.IsWhiteSpace(c) ? ' ' : char.ToUpperInvariant(c));
        }

        return string.Join(' ', builder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    private static string StripPrefix(string normalized, string[] prefixes)
    {
        foreach (var prefix in prefixes)
        {
            if (normalized.StartsWith(prefix + " ", StringComparison.Ordinal))
                return normalized.Substring(prefix.Length + 1);
        }

        return normalized;
    }
}
