/*
 * Manages a unit's chosen budget chapters per financing source, stored in CommonCapitoleFolosite
 * rows that are either picked by hand or derived parent rows flagged Structura. Reads go through
 * Query, scoped to the caller's unit, and GetCandidati builds the selectable chapter tree for a
 * period from the nomenclature versions valid in its start year. Add, AddMultiple and Edit check
 * the nomenclature, the rows overlapping the period and the account rules. On success, Add,
 * AddMultiple, Edit and Delete all end in SaveWithStructura, which saves the change and rebuilds
 * the parent rows of each touched source in one transaction. Chapter codes form a hierarchy in
 * which each level appends two characters.
 */
using Microsoft.EntityFrameworkCore;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User.DTOs;
using MelviLin.Models;
using MelviLin.Services.Common;
using DrasaRixDB.Models;
using DrasaRix.Interfaces;
using cm = MelviLin.Services.Common.ContabilitateRules;
using db = MelviLin.Services.Common.ContabilitateDb;
using cn = MelviLin.Services.Common.ContabilitateConturi;

namespace DrasaRix.Services
{
    /// <summary>
    /// CRUD pentru capitolele folosite: pentru fiecare capitol al fiecãrei surse a unitãții,
    /// perioada în care e folosit, conturi si alte detalii. Randurile parinte (structura)
    /// se recalculeaza automat.
    /// </summary>
    public class CapitolFolositService : ICapitolFolositService
    {
        /// <summary>
        /// Context used for the entity sets and, through Instance, for the transaction and change
        /// tracker in SaveWithStructura. Because it keeps tracked state between saves, every
        /// failure path clears the tracker.
        /// </summary>
        private readonly IAuthApplicationDbContext _db;
        /// <summary>
        /// Joins a chapter code and a source id into one lookup key. For example, chapter "5102" on
        /// source 3 gives "5102|3". These keys are used in hash-set checks for parents, leaves and
        /// chapters already in use.
        /// </summary>
        private const string Separator = "|";

        public CapitolFolositService(IAuthApplicationDbContext db)
        {
            _db = db;
        }

        /// <summary>
        /// Untracked read model for the caller's unit, ordered by source, chapter code and start
        /// date. Tip comes from the nomenclature flags: revenue wins over expense, and neither
        /// gives "excedent". It returns IQueryable so GetById and callers can keep composing it in
        /// SQL.
        /// </summary>
        public IQueryable<CapitolFolositDTO> Query(ContabilitateCaller caller) => _db.CommonCapitoleFolosites
            .AsNoTracking()
            .Where(f => f.UnitId == caller.UnitId)
            .OrderBy(f => f.Sursa).ThenBy(f => f.Capitol).ThenBy(f => f.DataValabilDeLa)
            .Select(f => new CapitolFolositDTO
            {
                Id = f.Id,
                UnitId = f.UnitId,
                DataValabilDeLa = f.DataValabilDeLa,
                DataValabilPanaLa = f.DataValabilPanaLa,
                CapitolId = f.CapitolId,
                Capitol = f.Capitol,
                CapitolDenumire = f.CapitolNavigation.Denumire,
                SursaFinantareId = f.SursaFinantareId,
                Sursa = f.Sursa.ToString(),
                ContPlata = f.ContPlata,
                ContIncasare = f.ContIncasare,
                ContMatricola = f.ContMatricola,
                ContVenit = f.ContVenit,
                Descriere = f.Descriere,
                Activ = f.Activ,
                Structura = f.Structura,
                Tip = f.CapitolNavigation.Venit ? "venit"
                    : f.CapitolNavigation.Cheltuiala ? "cheltuiala" : "excedent",
            });

        /// <summary>
        /// Goes through Query, so a row that belongs to another unit returns null, just like a
        /// missing id.
        /// </summary>
        public async Task<CapitolFolositDTO?> GetById(long id, ContabilitateCaller caller) =>
            await Query(caller).FirstOrDefaultAsync(f => f.Id == id);

        // Sursele unitatii: input pentru Add/Edit
        public Task<List<SursaUnitateDTO>> GetSurseUnitate(ContabilitateCaller caller) =>
            _db.AuthUnitBudgetSources
                .AsNoTracking()
                .Where(u => u.UnitId == caller.UnitId)
                .OrderBy(u => u.SursaFinantare.Cod)
                .Select(u => new SursaUnitateDTO
                {
                    Id = u.SursaFinantareId,
                    Cod = u.SursaFinantare.Cod.ToString(),
                    Denumire = u.SursaFinantare.Denumire,
                })
                .ToListAsync();

        // Arborele capitolelor ce pot fi bifate in perioada, cu conturile propuse pentru frunze
        public async Task<List<CapitolFolositCandidatDTO>> GetCandidati(DateOnly dataDeLa, DateOnly? dataPanaLa, ContabilitateCaller caller)
        {
            // An invalid unit or an end date before the start gives an empty tree rather than an
            // error. A null end date means the period is open-ended.
            if (caller.UnitId <= 0 || (dataPanaLa != null && dataPanaLa < dataDeLa)) return [];
            // Candidates come only from nomenclature versions valid in the start year; the end
            // date does not narrow them further.
            var perechi = await Perechi(caller.UnitId, dataDeLa);
            // Keys of every available chapter on every source. They are used below to drop a
            // parent key that has no candidate of its own.
            var chei = perechi.Select(p => Key(p.Capitol, p.SursaFinantareId)).ToHashSet();
            var sursaIds = perechi.Select(p => p.SursaFinantareId).Distinct().ToList();
            // Proposed payment and collection accounts per source and chapter type. They are
            // looked up by source and Tip below, so a type without a detail row gets null
            // accounts.
            var detalii = await _db.CommonNomenclatorCapitoleDetaliiSurses
                .AsNoTracking()
                .Where(d => sursaIds.Contains(d.SursaFinantareId))
                .Select(d => new { d.SursaFinantareId, d.Tip, d.ContPlata, d.ContIncasare })
                .ToListAsync();
            // Leaf keys already taken by hand-picked rows that overlap the period. Parent rows are
            // left out because they are rebuilt automatically.
            var cheiFolosite = (await Suprapuse(caller.UnitId, dataDeLa, dataPanaLa)
                    .Where(f => !f.Structura)
                    .Select(f => new { f.Capitol, f.SursaFinantareId }).ToListAsync())
                .Select(f => Key(f.Capitol, f.SursaFinantareId))
                .ToHashSet();
            // Ordered by source code, then chapter code. Since a prefix sorts first, each parent
            // comes just before its children.
            return perechi
                .OrderBy(p => p.Sursa).ThenBy(p => p.Capitol)
                .Select(p =>
                {
                    // The parent code drops the last two characters, so "510201" on source 3
                    // points to "5102|3". A two-character code, or a parent missing from the
                    // candidate set, gets no ParentKey and becomes a root.
                    var parinte = p.Capitol.Length > 2 ? Key(p.Capitol[..^2], p.SursaFinantareId) : null;
                    // A candidate is a leaf when no chapter on its source extends its code by one
                    // level. Only leaves can show as used and get proposed accounts; matricola and
                    // revenue accounts also need the venit type.
                    var frunza = EsteFrunza(p.Capitol, p.SursaFinantareId, perechi);
                    // Matched on both source and type. If several detail rows match,
                    // FirstOrDefault takes the first one the database returned.
                    var detaliu = detalii.FirstOrDefault(x => x.SursaFinantareId == p.SursaFinantareId && x.Tip == p.Tip);
                    var key = Key(p.Capitol, p.SursaFinantareId);
                    return new CapitolFolositCandidatDTO
                    {
                        Key = key,
                        ParentKey = parinte != null && chei.Contains(parinte) ? parinte : null,
                        CapitolId = p.CapitolId,
                        Capitol = p.Capitol,
                        CapitolDenumire = p.Denumire,
                        SursaFinantareId = p.SursaFinantareId,
                        Sursa = p.Sursa.ToString(),
                        Tip = p.Tip,
                        Frunza = frunza,
                        Folosit = frunza && cheiFolosite.Contains(key),
                        ContPlata = frunza ? detaliu?.ContPlata : null,
                        ContIncasare = frunza ? detaliu?.ContIncasare : null,
                        ContMatricola = frunza && p.Tip == "venit" ? p.ContMatricola : null,
                        ContVenit = frunza && p.Tip == "venit" ? p.ContVenit : null,
                    };
                })
                .ToList();
        }

        // Capitolele (dupa sursa) din care unitatea poate bifa in perioada ceruta: versiunile din
        // nomenclator valabile in acel an, pe sursele unitatii.
        private async Task<List<Pereche>> Perechi(int unitId, DateOnly deLa)
        {
            // Only the year of the start date matters, since nomenclature versions are valid by
            // whole years.
            short anDe = (short)deLa.Year;
            // Left as an unexecuted query so it becomes a subquery in the SQL below instead of a
            // separate round trip.
            var surseUnitate = _db.AuthUnitBudgetSources
                .Where(u => u.UnitId == unitId)
                .Select(u => u.SursaFinantareId);
            // A version qualifies when its start year is at most the year and its end year is null
            // or at least the year. For 2025, a 2020–2024 version is skipped and a 2025–open
            // version is taken.
            var raw = await _db.CommonNomenclatorCapitoleSurses
                .AsNoTracking()
                .Where(cs => surseUnitate.Contains(cs.SursaFinantareId)
                          && cs.Capitol.AnValabilDeLa <= anDe
                          && (cs.Capitol.AnValabilPanaLa == null
                              || (int?)cs.Capitol.AnValabilPanaLa >= anDe))
                .Select(cs => new
                {
                    cs.CapitolId,
                    cs.Capitol.Capitol,
                    cs.Capitol.Denumire,
                    cs.Capitol.Venit,
                    cs.Capitol.Cheltuiala,
                    cs.Capitol.ContMatricola,
                    cs.Capitol.ContVenit,
                    cs.SursaFinantareId,
                    Sursa = cs.Sursa,
                    cs.Capitol.AnValabilPanaLa,
                })
                .ToListAsync();
            // The type is mapped as in Query: revenue, else expense, else "excedent". The
            // chapter's end year is carried along so AddMultiple can clamp each row's end date.
            return raw.Select(r => new Pereche(r.CapitolId, r.Capitol, r.Denumire,
                r.Venit ? "venit" : r.Cheltuiala ? "cheltuiala" : "excedent",
                r.ContMatricola, r.ContVenit, r.SursaFinantareId, r.Sursa,
                r.AnValabilPanaLa)).ToList();
        }

        // data la care e bifat se pastreaza dacã e anterioara sfarsitului anului de valabilitate
        private static DateOnly? PanaLa(DateOnly? ales, short? anFinalCapitol)
        {
            // When the chapter has no end year, the chosen date is kept as is, including null.
            if (anFinalCapitol == null) return ales;
            var sfarsit = new DateOnly(anFinalCapitol.Value, 12, 31);
            // Clamps to 31 December of the chapter's last year. With end year 2025, both a chosen
            // 2026-06-30 and null become 2025-12-31, while 2025-03-01 is kept.
            return ales == null || ales > sfarsit ? sfarsit : ales;
        }

        /// <summary>
        /// One chapter version paired with one financing source, flattened from the nomenclature
        /// with its type already resolved to venit, cheltuiala or excedent.
        /// </summary>
        private record Pereche(int CapitolId, string Capitol, string Denumire, string Tip,
            string? ContMatricola, string? ContVenit, int SursaFinantareId, char Sursa,
            short? AnValabilPanaLa);

        private static string Key(string capitol, int sursaId) => capitol + Separator + sursaId;

        // frunza: niciun capitol al aceleiasi surse nu are codul prelungit cu un nivel
        private static bool EsteFrunza(string capitol, int sursaId, IEnumerable<Pereche> perechi) =>
            !perechi.Any(c => c.SursaFinantareId == sursaId
                           && c.Capitol.Length == capitol.Length + 2
                           && c.Capitol.StartsWith(capitol));

        // randurile unitatii care se suprapun cu perioada data
        private IQueryable<DrasaRixDB.Models.ContextGeneral.CommonCapitoleFolosite> Suprapuse(int unitId, DateOnly deLa, DateOnly? panaLa) =>
            _db.CommonCapitoleFolosites
                .AsNoTracking()
                .Where(f => f.UnitId == unitId
                         && (panaLa == null || f.DataValabilDeLa <= panaLa)
                         && (f.DataValabilPanaLa == null || f.DataValabilPanaLa >= deLa));

        /// <summary>
        /// Bifa mai multor capitole pe sursele unitatii; tot intr-o tranzactie, cu validare pe
        /// fiecare rand.
        /// </summary>
        public async Task<ResponseDetailDTO> AddMultiple(CapitoleFolositeAddDTO dto, ContabilitateCaller caller)
        {
            // Validation stops at the first bad row and returns before anything is added to the
            // context, so a rejected request saves nothing.
            var unitId = caller.UnitId;
            if (unitId <= 0) return new ResponseDetailDTO("Unit is required", true, null, 0, "CapitolFolosit.UnitRequired");
            ResponseDetailDTO? eroare;
            // Dates are checked once for the whole request, because every row shares the same
            // period.
            if ((eroare = ContabilitateRules.Dates(dto.DataValabilDeLa, dto.DataValabilPanaLa)) != null) return eroare;
            if (dto.Randuri.Count == 0) return ContabilitateRules.Fail("Select at least one chapter", "CapitolFolosit.NimicBifat");
            // Pairs are loaded once for the start year and reused for the lookup and leaf check of
            // every row.
            var perechi = await Perechi(unitId, dto.DataValabilDeLa);
            // capitolele deja folosite in perioada, fara randurile de structura
            var chei = (await Suprapuse(unitId, dto.DataValabilDeLa, dto.DataValabilPanaLa)
                    .Where(f => !f.Structura)
                    .Select(f => new { f.Capitol, f.SursaFinantareId }).ToListAsync())
                .Select(f => Key(f.Capitol, f.SursaFinantareId))
                .ToHashSet();
            // Entities are collected here and added to the set only after all rows pass.
            var noi = new List<DrasaRixDB.Models.ContextGeneral.CommonCapitoleFolosite>();
            foreach (var rand in dto.Randuri)
            {
                // The chapter must be one of the unit's pairs for the start year, matched on both
                // chapter id and source.
                var cp = perechi.FirstOrDefault(p => p.CapitolId == rand.CapitolId && p.SursaFinantareId == rand.SursaFinantareId);
                if (cp == null)
                    return Rand("The chapter is not available on the unit's sources in this period", "CapitolFolosit.Indisponibil", null);
                // Chapter code and source code are put into row errors so the caller can point to
                // the failing row.
                var rand1 = (Capitol: cp.Capitol, Sursa: cp.Sursa.ToString());
                if (!EsteFrunza(cp.Capitol, cp.SursaFinantareId, perechi))
                    return Rand("Only the last level of a chapter can be selected", "CapitolFolosit.NuEsteFrunza", rand1);
                // HashSet.Add returns false when the key is already present. This rejects both a
                // chapter already used in the period and the same chapter picked twice in this
                // request.
                if (!chei.Add(Key(cp.Capitol, cp.SursaFinantareId)))
                    return Rand("The chapter is already used on this source in this period", "CapitolFolosit.DejaFolosit", rand1);
                // Matricola and revenue accounts are allowed only when the nomenclature type is
                // venit.
                if (cp.Tip != "venit" && (!string.IsNullOrWhiteSpace(rand.ContMatricola) || !string.IsNullOrWhiteSpace(rand.ContVenit)))
                    return Rand("Only a revenue chapter has a matricola and a revenue account", "CapitolFolosit.ConturiDoarVenit", rand1);
                // Each row's end date is clamped to its own chapter's last year, so rows in one
                // request may end on different dates. Accounts are then checked against that
                // clamped period.
                var panaLandRand = PanaLa(dto.DataValabilPanaLa, cp.AnValabilPanaLa);
                if ((eroare = await VerificaConturi(dto.DataValabilDeLa, panaLandRand, rand.ContPlata,
                        rand.ContIncasare, rand.ContMatricola, rand.ContVenit)) != null)
                {
                    // The account error is extended with the row's chapter and source and given a
                    // new title, keeping any codes it already carried.
                    eroare.ErrCodes ??= new Dictionary<string, string>();
                    eroare.ErrCodes["capitol"] = cp.Capitol;
                    eroare.ErrCodes["sursa"] = cp.Sursa.ToString();
                    eroare.Title = "CapitolFolosit.ContInvalid";
                    return eroare;
                }
                // New rows start active, not marked as structure, and with no description. Account
                // strings go through db.NullIfEmpty.
                noi.Add(new DrasaRixDB.Models.ContextGeneral.CommonCapitoleFolosite
                {
                    UnitId = unitId,
                    DataValabilDeLa = dto.DataValabilDeLa,
                    DataValabilPanaLa = panaLandRand,
                    CapitolId = cp.CapitolId,
                    Capitol = cp.Capitol,
                    SursaFinantareId = cp.SursaFinantareId,
                    Sursa = cp.Sursa,
                    ContPlata = db.NullIfEmpty(rand.ContPlata),
                    ContIncasare = db.NullIfEmpty(rand.ContIncasare),
                    ContMatricola = db.NullIfEmpty(rand.ContMatricola),
                    ContVenit = db.NullIfEmpty(rand.ContVenit),
                    Activ = true,
                });
            }
            _db.CommonCapitoleFolosites.AddRange(noi);
            // Each distinct source touched by the request has its parent rows rebuilt in the same
            // transaction.
            return await SaveWithStructura(unitId, noi.Select(n => n.SursaFinantareId), "Capitole folosite added successfully");
        }

        public async Task<ResponseDetailDTO> Add(CapitolFolositDTO dto, ContabilitateCaller caller)
        {
            var unitId = caller.UnitId;
            if (unitId <= 0) return new ResponseDetailDTO("Unit is required", true, null, 0, "CapitolFolosit.UnitRequired");
            ResponseDetailDTO? eroare;
            // Validate runs with id 0, so every overlapping row with the same chapter and source
            // counts as an existing variant.
            if ((eroare = await Validate(dto, unitId, 0)) != null) return eroare;
            // Validate checks the pair and the period against the nomenclature. This step also
            // requires the pair to be on the unit's sources in the start year and to be a leaf.
            var perechi = await Perechi(unitId, dto.DataValabilDeLa);
            var cp = perechi.FirstOrDefault(p => p.CapitolId == dto.CapitolId && p.SursaFinantareId == dto.SursaFinantareId);
            if (cp == null) return ContabilitateRules.Fail("The chapter is not available on the unit's sources in this period", "CapitolFolosit.Indisponibil");
            if (!EsteFrunza(cp.Capitol, cp.SursaFinantareId, perechi))
                return Rand("Only the last level of a chapter can be selected", "CapitolFolosit.NuEsteFrunza", (cp.Capitol, cp.Sursa.ToString()));
            var e = new DrasaRixDB.Models.ContextGeneral.CommonCapitoleFolosite
            {
                UnitId = unitId,
            };
            // Map copies period, chapter, source and accounts from the DTO. Validate has already
            // required the end date to fall within the chapter's last year.
            await Map(dto, e);
            _db.CommonCapitoleFolosites.Add(e);
            var ok = await SaveWithStructura(unitId, [e.SursaFinantareId], "Capitol folosit added successfully");
            // The new id is known only after saving and is copied into the response only on
            // success, narrowed from long to int.
            if (!ok.Err) ok.Id = (int)e.Id;
            return ok;
        }

        public async Task<ResponseDetailDTO> Edit(long id, CapitolFolositDTO dto, ContabilitateCaller caller)
        {
            // Loaded tracked and scoped to the caller's unit, so an id that belongs to another
            // unit reports not found.
            var e = await _db.CommonCapitoleFolosites.FirstOrDefaultAsync(f => f.Id == id && f.UnitId == caller.UnitId);
            if (e == null) return new ResponseDetailDTO("Capitol folosit not found", true);
            // structura se pastreazã automat: capitolul si sursa nu se schimba aici
            if (e.Structura) return ContabilitateRules.Fail("A parent row is kept automatically and cannot be changed", "CapitolFolosit.Structura");
            // Chapter and source are forced back to the stored values, so an edit can only change
            // the period, accounts, description and active flag.
            dto.CapitolId = e.CapitolId;
            dto.SursaFinantareId = e.SursaFinantareId;
            ResponseDetailDTO? eroare;
            // Passing the row's own id keeps it from counting as a second variant of itself.
            if ((eroare = await Validate(dto, e.UnitId, id)) != null) return eroare;
            await Map(dto, e);
            // Rebuilding the same source lets its parents follow a changed period or active flag.
            return await SaveWithStructura(e.UnitId, [e.SursaFinantareId], "Capitol folosit updated successfully", (int)id);
        }

        public async Task<ResponseDetailDTO> Delete(long id, ContabilitateCaller caller)
        {
            var e = await _db.CommonCapitoleFolosites.FirstOrDefaultAsync(f => f.Id == id && f.UnitId == caller.UnitId);
            if (e == null) return new ResponseDetailDTO("Capitol folosit not found", true);
            // Parent rows are refused here. They disappear during recalculation once their last
            // hand-picked descendant is gone.
            if (e.Structura) return ContabilitateRules.Fail("A parent row is removed automatically with its last child", "CapitolFolosit.Structura");
            if (await IsUsed(e)) return ContabilitateRules.Fail("The chapter is used and cannot be deleted", "CapitolFolosit.InUse");
            _db.CommonCapitoleFolosites.Remove(e);
            // The removal is saved first and the source's parents are rebuilt afterwards, so a
            // parent left without descendants is deleted in the same transaction.
            return await SaveWithStructura(e.UnitId, [e.SursaFinantareId], "Capitol folosit deleted successfully");
        }

        private static Task<bool> IsUsed(DrasaRixDB.Models.ContextGeneral.CommonCapitoleFolosite e) => Task.FromResult(false);

        private async Task<ResponseDetailDTO?> Validate(CapitolFolositDTO dto, int unitId, long id)
        {
            // Date and description-length checks run first, and the error chosen by
            // ContabilitateRules.First, if any, is returned.
            if (ContabilitateRules.First(
                    ContabilitateRules.Dates(dto.DataValabilDeLa, dto.DataValabilPanaLa),
                    ContabilitateRules.Length(dto.Descriere, 500, "descriere", false)) is { } eroare) return eroare;
            // The chapter must be allowed on the source in the nomenclature at all, whatever the
            // years.
            if (!await _db.CommonNomenclatorCapitoleSurses.AnyAsync(cs => cs.CapitolId == dto.CapitolId && cs.SursaFinantareId == dto.SursaFinantareId))
                return new ResponseDetailDTO("The chapter is not allowed on this financing source", true, null, 0, "CapitolFolosit.InvalidPair");
            var cp = await _db.CommonNomenclatorCapitoles.AsNoTracking().FirstAsync(c => c.Id == dto.CapitolId);
            // The start year must not come before the chapter's first year, and a chapter with an
            // end year also needs an end date no later than that year. A 2020–2024 chapter rejects
            // an open period or one ending in 2025, but accepts 2023-01-01 to 2024-12-31.
            if (!(dto.DataValabilDeLa.Year >= cp.AnValabilDeLa
                    && (cp.AnValabilPanaLa == null || (dto.DataValabilPanaLa != null && dto.DataValabilPanaLa.Value.Year <= cp.AnValabilPanaLa))))
                return new ResponseDetailDTO("The chapter is not valid in this period", true, null, 0, "CapitolFolosit.OutsidePeriod");
            // Same revenue-only rule as AddMultiple, but based on the Venit flag. The error
            // carries the chapter code and an empty source.
            if (!cp.Venit && (!string.IsNullOrWhiteSpace(dto.ContMatricola) || !string.IsNullOrWhiteSpace(dto.ContVenit)))
                return Rand("Only a revenue chapter has a matricola and a revenue account",
                    "CapitolFolosit.ConturiDoarVenit", (cp.Capitol, ""));
            // Accounts are checked against the years of the requested period.
            if ((eroare = await VerificaConturi(dto.DataValabilDeLa, dto.DataValabilPanaLa,
                dto.ContPlata, dto.ContIncasare, dto.ContMatricola, dto.ContVenit)) != null) return eroare;
            // exclude structura: parintii se recalculeazã, nu se bifeazã pe cont propriu
            if (await Suprapuse(unitId, dto.DataValabilDeLa, dto.DataValabilPanaLa)
                    .AnyAsync(f => f.Id != id && !f.Structura
                               && f.CapitolId == dto.CapitolId && f.SursaFinantareId == dto.SursaFinantareId)
                && string.IsNullOrWhiteSpace(dto.Descriere))
                return new ResponseDetailDTO("A second variant of the same chapter and source needs a description", true,
                    new Dictionary<string, string> { ["field"] = "descriere" }, 0, "CapitolFolosit.DescriereVarianta");
            // Null means valid; callers return any non-null response as the error.
            return null;
        }

        /// <summary>
        /// Passes the start year, the end year (null for an open period) and each account, labelled
        /// with the field name used in error details, to cn.Verifica.
        /// </summary>
        private Task<ResponseDetailDTO?> VerificaConturi(DateOnly deLa, DateOnly? panaLa,
            string? plata, string? incasare, string? matricola, string? venit) => cn.Verifica(_db,
            (short)deLa.Year, panaLa == null ? null : (short)panaLa.Value.Year,
            ("contPlata", plata), ("contIncasare", incasare), ("contMatricola", matricola), ("contVenit", venit));

        /// <summary>
        /// Fills an entity from the DTO for both Add and Edit. The source code and chapter code are
        /// copied from the nomenclature so the stored codes match the ids.
        /// </summary>
        private async Task Map(CapitolFolositDTO dto, DrasaRixDB.Models.ContextGeneral.CommonCapitoleFolosite e)
        {
            // Both are loaded untracked only to read their codes.
            var sursa = await _db.CommonNomenclatorSurseFinantares.AsNoTracking().FirstAsync(s => s.Id == dto.SursaFinantareId);
            var capitol = await _db.CommonNomenclatorCapitoles.AsNoTracking().FirstAsync(c => c.Id == dto.CapitolId);
            e.DataValabilDeLa = dto.DataValabilDeLa;
            e.DataValabilPanaLa = dto.DataValabilPanaLa;
            e.CapitolId = dto.CapitolId;
            e.Capitol = capitol.Capitol;
            e.SursaFinantareId = dto.SursaFinantareId;
            e.Sursa = sursa.Cod;
            e.ContPlata = db.NullIfEmpty(dto.ContPlata);
            e.ContIncasare = db.NullIfEmpty(dto.ContIncasare);
            e.ContMatricola = db.NullIfEmpty(dto.ContMatricola);
            e.ContVenit = db.NullIfEmpty(dto.ContVenit);
            e.Descriere = db.NullIfEmpty(dto.Descriere);
            e.Activ = dto.Activ;
            e.Structura = false; // doar manual; cele derivate, in Recalculeaza
        }

        // Structura se recalculeazã in aceeasi tranzactie cu modificarea
        private async Task<ResponseDetailDTO> SaveWithStructura(int unitId, IEnumerable<int> sursaIds, string okMessage, int id = 0)
        {
            // One transaction covers the user's change and the rebuilt parents, so neither is kept
            // without the other.
            await using var tx = await _db.Instance.Database.BeginTransactionAsync();
            try
            {
                // The change is saved first so the recalculation query reads the rows as they now
                // stand, including new and removed ones.
                await _db.Instance.SaveChangesAsync();
                // Distinct keeps a source touched by several rows from being rebuilt twice.
                foreach (var sursaId in sursaIds.Distinct())
                {
                    if (await RecalculeazaStructura(unitId, sursaId) is { } eroare)
                    {
                        // A parent that cannot be placed undoes the whole change. Clearing the
                        // tracker drops pending entities so a later save on this context does not
                        // send them again.
                        await tx.RollbackAsync();
                        _db.Instance.ChangeTracker.Clear();
                        return eroare;
                    }
                }
                // The second save writes the parent rows that the recalculation added, updated or
                // removed.
                await _db.Instance.SaveChangesAsync();
                await tx.CommitAsync();
                return new ResponseDetailDTO(okMessage, false, null, id);
            }
            catch (Exception ex)
            {
                // An exception from either save or from the recalculation is rolled back and
                // turned into an error response by db.ToResponse.
                await tx.RollbackAsync();
                _db.Instance.ChangeTracker.Clear();
                return db.ToResponse(ex);
            }
        }

        /// <summary>
        /// Randurile parinte (structura) se deduc din codul capitolelor bifate: un parinte exista
        /// cat timp are cel putin un descendent; perioada lui acopera perioadele descendentilor,
        /// in limitele versiunii din nomenclator.
        /// </summary>
        private async Task<ResponseDetailDTO?> RecalculeazaStructura(int unitId, int sursaId)
        {
            // Loads every row of the unit and source as tracked entities, so the changes to
            // existing parent rows below are written by the caller's second save.
            var perechi = await _db.CommonCapitoleFolosites
                .Where(f => f.UnitId == unitId && f.SursaFinantareId == sursaId).ToListAsync();
            // Hand-picked rows drive the result; existing parent rows are only reused or deleted.
            var rand = perechi.Where(f => !f.Structura).ToList();
            var existente = perechi.Where(f => f.Structura).ToList();
            var derivate = new Dictionary<string, List<DrasaRixDB.Models.ContextGeneral.CommonCapitoleFolosite>>();
            // Each hand-picked row is added to the list of every ancestor code, so "510201" is
            // registered under "5102" and "51". A two-character code has no ancestors, and a code
            // with no hand-picked descendants never becomes a key.
            foreach (var f in rand)
            {
                var cod = f.Capitol;
                while (cod.Length > 2)
                {
                    cod = cod[..^2];
                    if (!derivate.TryGetValue(cod, out var lista))
                        derivate[cod] = lista = [];
                    lista.Add(f);
                }
            }
            var coduri = derivate.Keys.ToList();
            // All nomenclature versions of the ancestor codes on this source are read, whatever
            // their years, and one code may have several versions.
            var nomenclator = await _db.CommonNomenclatorCapitoleSurses
                .AsNoTracking()
                .Where(cs => cs.SursaFinantareId == sursaId && coduri.Contains(cs.Capitol.Capitol))
                .Select(cs => new
                {
                    cs.CapitolId,
                    cs.Capitol.Capitol,
                    cs.Capitol.AnValabilDeLa,
                    cs.Capitol.AnValabilPanaLa,
                    cs.Sursa,
                })
                .ToListAsync();
            var noi = new List<DrasaRixDB.Models.ContextGeneral.CommonCapitoleFolosite>();
            foreach (var (cod, descendente) in derivate)
            {
                // The parent spans from the earliest start to the latest end of its descendants,
                // gaps included. Inactive descendants count as well.
                var perioadaDe = descendente.Min(f => f.DataValabilDeLa);
                // un descendent fara data de sfarsit lasa si parintele fara
                var perioadaPana = descendente.Any(f => f.DataValabilPanaLa == null)
                    ? null : descendente.Max(f => f.DataValabilPanaLa);
                // The parent is active when at least one descendant is active.
                var activ = descendente.Any(f => f.Activ);
                var pastrate = false;
                // One parent row is made for each version whose years meet the span, and each row
                // is clipped to that version.
                foreach (var cp in nomenclator.Where(v => v.Capitol == cod))
                {
                    var versiuneDe = new DateOnly(cp.AnValabilDeLa, 1, 1);
                    var versiunePana = cp.AnValabilPanaLa != null
                        ? new DateOnly(cp.AnValabilPanaLa.Value, 12, 31) : (DateOnly?)null;
                    // Clipping takes the later of the two starts and the earlier of the two ends,
                    // with null meaning open. Descendants from 2024-03-01 to 2026-06-30 give
                    // 2024-03-01 to 2024-12-31 against a 2020–2024 version, and 2025-01-01 to
                    // 2026-06-30 against a 2025–open version.
                    var deLa = perioadaDe > versiuneDe ? perioadaDe : versiuneDe;
                    var panaLa = perioadaPana is { } p && (versiunePana is not { } v || p < v)
                        ? p : versiunePana;
                    // A version that ends before the span starts, or starts after it ends, yields
                    // an empty range and is skipped.
                    if (panaLa != null && panaLa < deLa) continue;
                    pastrate = true;
                    noi.Add(new DrasaRixDB.Models.ContextGeneral.CommonCapitoleFolosite
                    {
                        UnitId = unitId,
                        CapitolId = cp.CapitolId,
                        Capitol = cp.Capitol,
                        SursaFinantareId = sursaId,
                        Sursa = cp.Sursa,
                        DataValabilDeLa = deLa,
                        DataValabilPanaLa = panaLa,
                        Activ = activ,
                        Structura = true,
                    });
                }
                // No version covers any part of the span, so the change is refused and the caller
                // rolls it back.
                if (!pastrate)
                {
                    var sursa = descendente[0].Sursa;
                    return new ResponseDetailDTO(
                        $"The parent chapter {cod} is not available on source {sursa} in the period of its subchapters", true,
                        new Dictionary<string, string> { ["capitol"] = cod, ["sursa"] = sursa.ToString() },
                        0, "CapitolFolosit.ParinteIndisponibil");
                }
            }
            // structura existenta se actualizeaza; ce ramane nefolosit se sterge
            foreach (var f in noi)
            {
                // Existing parent rows are matched by chapter id. A match is updated in place and
                // taken off the list so it is not deleted.
                if (existente.FirstOrDefault(x => x.CapitolId == f.CapitolId) is { } e)
                {
                    existente.Remove(e);
                    e.DataValabilDeLa = f.DataValabilDeLa;
                    e.DataValabilPanaLa = f.DataValabilPanaLa;
                    e.Activ = f.Activ;
                }
                else
                    _db.CommonCapitoleFolosites.Add(f);
            }
            // Existing parent rows left unmatched are removed, such as a parent whose last
            // descendant is gone.
            _db.CommonCapitoleFolosites.RemoveRange(existente);
            return null;
        }

        /// <summary>
        /// Builds a failed response whose details carry the row's chapter and source codes, or no
        /// details when the row is unknown.
        /// </summary>
        private static ResponseDetailDTO Rand(string message, string title, (string Capitol, string Sursa)? rand) =>
            new(message, true, rand == null ? null : new Dictionary<string, string>
            {
                ["capitol"] = rand.Value.Capitol,
                ["sursa"] = rand.Value.Sursa,
            }, 0, title);
    }
}
