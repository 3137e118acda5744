using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

using Microsoft.Extensions.Caching.Memory;

using DrasaRix.Interfaces;

using DrasaRixDB.Models.User.DTOs;

namespace DrasaRix.Services;

/// <summary>
/// Implementation of <see cref="IAnafService"/>: it calls the public ANAF VAT payer service.
/// </summary>
/// <remarks>
/// <para>
/// POST https://webservicesp.anaf.ro/api/PlatitorTvaRest/v9/tva, body [{ "cui": 12345678, "data": "2026-05-05" }].
/// The reference is a number, the date is the operative one. The answer is { "found": [...], "notFound": [...], "cod": 200 }.
/// </para>
/// <para>
/// Usage limits (https://static.anaf.ro/static/10/Anaf/Informatii_R/doc_WS/webserviceTvaRest.txt): at most 100 CUIs per
/// request, and at most one request per second.
/// </para>
/// <para>
/// One request at a time is allowed through here with a one and a tenth of a second spacing. Found CUIs are cached for
/// ten minutes, unknown ones for two.
/// </para>
/// </remarks>
public sealed class AnafService : IAnafService
{
    /// <summary>
    /// The ANAF endpoint.
    /// </summary>
    public const string Url = "https://webservicesp.anaf.ro/api/PlatitorTvaRest/v9/tva";

    /// <summary>
    /// The maximum number of CUIs accepted by one inquiry, according to the ANAF service description.
    /// </summary>
    public const int MaxPerRequest = 100;

    /// <summary>
    /// Static, so the one-request-at-a-time rule holds across every instance and scope of the
    /// service, not just per injected object.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(initialCount: 1, maxCount: 1);
    /// <summary>
    /// Only read and written while Gate is held, so no further locking is needed; MinValue lets the
    /// first request go out without waiting.
    /// </summary>
    private static DateTime _lastRequestUtc = DateTime.MinValue;
    /// <summary>
    /// A tenth of a second above the one-per-second limit, as a margin for clock and network
    /// jitter.
    /// </summary>
    private static readonly TimeSpan MinInterval = TimeSpan.FromMilliseconds(1100);
    private static readonly TimeSpan FoundTtl = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan NotFoundTtl = TimeSpan.FromMinutes(2);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IMemoryCache _cache;
    private readonly Microsoft.Extensions.Logging.ILogger<AnafService> _logger;

    /// <summary>
    /// Creates the service with its HTTP client, cache and logger, all of them injected.
    /// </summary>
    public AnafService(
        IHttpClientFactory httpClientFactory,
        IMemoryCache cache,
        Microsoft.Extensions.Logging.ILogger<AnafService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _cache = cache;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<AnafCompanyDTO?> GetCompanyByCuiAsync(string cui, CancellationToken cancellationToken = default)
    {
        var normalized = NormalizeCui(cui);
        if (normalized is null)
        {
            return null;
        }

        var companies = await GetCompaniesByCuiAsync(new[] { normalized }, cancellationToken);
        return companies.FirstOrDefault();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AnafCompanyDTO>> GetCompaniesByCuiAsync(IEnumerable<string> cuis, CancellationToken cancellationToken = default)
    {
        // Invalid entries are dropped silently and duplicates collapse, so the result can be
        // shorter than the input; e.g. "RO123", " 123" and "abc" yield one record.
        var wanted = cuis.Select(NormalizeCui).Where(c => c is not null).Select(c => c!).Distinct().ToList();
        var result = new Dictionary<string, AnafCompanyDTO>();
        var toAsk = new List<string>();

        foreach (var cui in wanted)
        {
            // Not-found records are cached too, so a repeated unknown CUI does not hit the service
            // again for two minutes.
            if (_cache.TryGetValue(CacheKey(cui), out AnafCompanyDTO? cached) && cached is not null)
            {
                result[cui] = cached;
            }
            else
            {
                toAsk.Add(cui);
            }
        }

        // Batches run one after another; with 250 uncached CUIs this makes three requests, at
        // least 2.2 seconds apart in total.
        foreach (var batch in toAsk.Chunk(MaxPerRequest))
        {
            foreach (var company in await QueryAsync(batch, cancellationToken))
            {
                result[company.Cui] = company;
                // The key uses company.Cui as returned, which is the asked CUI for missing ones
                // and the service's own value for found ones.
                _cache.Set(CacheKey(company.Cui), company, company.Found ? FoundTtl : NotFoundTtl);
            }
        }

        // Keeps the caller's order; a CUI the service answered under a different form has no key
        // here and is left out.
        return wanted.Where(result.ContainsKey).Select(c => result[c]).ToList();
    }

    private static string CacheKey(string cui) => "anaf:cui:" + cui;

    /// <summary>
    /// Normalizes the CUI to its numeric body, without whitespace and the RO prefix.
    /// </summary>
    /// <param name="value">The raw CUI.</param>
    /// <returns>The body, or null when it is not a positive number of at most ten digits.</returns>
    public static string? NormalizeCui(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Uppercased before the prefix check so "ro" and "Ro" are stripped as well.
        var digits = new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        if (digits.StartsWith("RO", StringComparison.Ordinal))
        {
            digits = digits[2..];
        }

        // The ten-digit cap keeps long.Parse from overflowing, and the zero check rejects "0000";
        // e.g. "RO 1234" and "001234" become "1234", the form the service answers under.
        return digits.Length is > 0 and <= 10 && digits.All(char.IsDigit) && long.Parse(digits, CultureInfo.InvariantCulture) > 0
            ? long.Parse(digits, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)
            : null;
    }

    private async Task<IReadOnlyList<AnafCompanyDTO>> QueryAsync(string[] cuis, CancellationToken cancellationToken)
    {
        // Held for the delay and the whole request, so concurrent callers queue here and the
        // spacing is measured between real sends.
        await Gate.WaitAsync(cancellationToken);
        try
        {
            // Space consecutive requests at least MinInterval apart.
            var wait = _lastRequestUtc + MinInterval - DateTime.UtcNow;
            if (wait > TimeSpan.Zero)
            {
                // Honours the caller's token, so a cancellation while waiting throws before any
                // request is sent.
                await Task.Delay(wait, cancellationToken);
            }

            try
            {
                // Linked so both the caller's cancellation and the 30-second limit stop the
                // request; the filter below tells them apart.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(TimeSpan.FromSeconds(30));

                // The operative date is today in UTC, which can differ from the local date around
                // midnight.
                var date = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // The service expects the CUI as a number, so the normalized digit string is sent
                // parsed.
                var body = cuis.Select(c => new { cui = long.Parse(c, CultureInfo.InvariantCulture), data = date }).ToList();

                using var response = await _httpClientFactory.CreateClient().PostAsJsonAsync(Url, body, timeout.Token);
                // Stamped after the answer arrives, so the spacing counts from the end of the
                // previous call.
                _lastRequestUtc = DateTime.UtcNow;

                // A 404 is not treated as a failure, its body is parsed like any other answer.
                // Any other error status is reported as the service being unavailable.
                if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotFound)
                {
                    response.EnsureSuccessStatusCode();
                }

                await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
                using var document = await JsonDocument.ParseAsync(stream, cancellationToken: timeout.Token);
                return Parse(document.RootElement, cuis);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // A timed-out request still counts toward the spacing, since it may have reached
                // the service.
                _lastRequestUtc = DateTime.UtcNow;
                throw new AnafUnavailableException("ANAF did not answer in time", null);
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or FormatException)
            {
                _lastRequestUtc = DateTime.UtcNow;
                _logger.LogWarning(ex, "ANAF lookup for {Count} CUI(s) failed", cuis.Length);
                throw new AnafUnavailableException("ANAF could not be reached or answered unexpectedly", ex);
            }
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Turns the ANAF answer into one DTO per asked CUI, present or not.
    /// </summary>
    /// <param name="root">The parsed answer.</param>
    /// <param name="asked">The CUIs that were asked for.</param>
    /// <returns>The structured records, in the same order as asked.</returns>
    public static IReadOnlyList<AnafCompanyDTO> Parse(JsonElement root, IEnumerable<string> asked)
    {
        // A body without a 'found' array, including an error page on a 404, becomes a
        // FormatException and so an unavailable-service error.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("found", out var found) || found.ValueKind != JsonValueKind.Array)
        {
            throw new FormatException("The ANAF answer has no 'found' list");
        }

        var byCui = new Dictionary<string, AnafCompanyDTO>();
        foreach (var element in found.EnumerateArray())
        {
            var company = Map(element);
            // A CUI listed twice keeps its last entry.
            byCui[company.Cui] = company;
        }

        return asked
            .Select(cui => byCui.TryGetValue(cui, out var company) ? company : new AnafCompanyDTO { Cui = cui, Found = false })
            .ToList();
    }

    private static AnafCompanyDTO Map(JsonElement firm)
    {
        var general = Obj(firm, "date_generale") ?? throw new FormatException("The ANAF answer has no 'date_generale'");
        var inactive = Obj(firm, "stare_inactiv");
        var vat = Obj(firm, "inregistrare_scop_Tva");
        var registered = Obj(firm, "adresa_sediu_social");

        return new AnafCompanyDTO
        {
            Cui = Text(general, "cui") ?? throw new FormatException("The ANAF answer has no CUI"),
            Found = true,
            Name = Text(general, "denumire"),
            Address = Text(general, "adresa"),
            RegistrationNumber = Text(general, "nrRegCom"),
            CaenCode = Text(general, "cod_CAEN"),
            RegistrationState = Text(general, "stare_inregistrare"),
            RegistrationDate = Date(general, "data_inregistrare"),
            LegalForm = Text(general, "forma_juridica"),
            VatPayer = Flag(vat, "scpTVA"),
            Inactive = Flag(inactive, "statusInactivi"),
            InactivationDate = Date(inactive, "dataInactivare"),
            DeregistrationDate = Date(inactive, "dataRadiere"),
            Phone = Text(general, "telefon"),
            PostalCode = Text(general, "codPostal") ?? Text(registered, "scod_Postal"),
            County = Text(registered, "sdenumire_Judet"),
            Locality = Text(registered, "sdenumire_Localitate"),
            Street = Text(registered, "sdenumire_Strada"),
            StreetNumber = Text(registered, "snumar_Strada"),
            AddressDetails = Text(registered, "sdetalii_Adresa")
        };
    }

    private static JsonElement? Obj(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object ? v : null;

    private static string? Text(JsonElement? e, string name)
    {
        if (e is not { } owner || !owner.TryGetProperty(name, out var v))
        {
            return null;
        }

        var text = v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.GetRawText(),
            _ => null
        };
        // Blank strings count as absent, so callers never see empty values.
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    /// <summary>
    /// Only a JSON true counts; false, null, a string "true" or a missing field all give false.
    /// </summary>
    private static bool Flag(JsonElement? e, string name) => e is { } owner && owner.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    private static DateOnly? Date(JsonElement? e, string name)
    {
        var text = Text(e, name);
        // Only the first ten characters are parsed, so a date with a time part still reads;
        // anything else yields null instead of throwing.
        return text is not null && DateOnly.TryParseExact(text[..Math.Min(10, text.Length)], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d
            : null;
    }
}
