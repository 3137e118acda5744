/*
 * Exercises the budget nomenclature services against a database shared through the ProgramFactory
 * collection fixture, one test per nomenclature. Each test opens its own DI scope, resolves
 * services from it with Get, builds DTOs with small local functions, and checks both the success
 * results and the error Code or Title strings the services return. AddSursa and AddCapitol seed
 * the financing sources and chapters that the Capitol tests need. Several tests also write
 * entities straight through IAuthApplicationDbContext to create the usage that makes a code
 * locked.
 */
using DrasaRix.Interfaces;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User.DTOs;
using MelviLin.Services.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace MelviLin.Tests;

// Each test works in years and codes of its own (random), so the runs that share a database do
// not see one another's trees.
[Collection(nameof(ProgramCollection))]
public class BudgetNomenclaturesTests(ProgramFactory factory)
{
    /// <summary>
    /// Random.Shared is thread-safe, so this static field needs no locking even if tests draw from
    /// it concurrently.
    /// </summary>
    static readonly Random Rnd = Random.Shared;
    /// <summary>
    /// Resolves from the given scope, so the services and db context used within one test come from
    /// the same scope; GetRequiredService throws if the type is not registered.
    /// </summary>
    static T Get<T>(IServiceScope s) => s.ServiceProvider.GetRequiredService<T>();
    /// <summary>
    /// Next's upper bound is exclusive, so years run from 3000 to 8999; adding up to 6, as some
    /// tests do, still fits in a short.
    /// </summary>
    static short RandomYear() => (short)Rnd.Next(3000, 9000);
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens; the first eight make names distinct
    /// between runs.
    /// </summary>
    static string Sfx() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Creates a source with a one-character code and no detail rows, and returns only the new Id
    /// without checking Err.
    /// </summary>
    static async Task<int> AddSursa(IServiceScope s, char cod) =>
        (await Get<ISursaFinantareService>(s).Add(new SursaFinantareDTO
        { Cod = cod.ToString(), Denumire = "Sursa " + Sfx(), Detalii = new List<SursaFinantareDetaliuDTO>() })).Id;

    /// <summary>
    /// Adds a chapter flagged Cheltuiala and Functionare, linked to one source and valid from deLa
    /// to panaLa, where the tests treat a null panaLa as open-ended; the whole response is returned
    /// so callers can check Err or the error code.
    /// </summary>
    static Task<MelviLin.Models.ResponseDetailDTO> AddCapitol(IServiceScope s, string cod, short deLa, short? panaLa, int sursaId) =>
        Get<ICapitolService>(s).Add(new CapitolDTO
        {
            Capitol = cod, Denumire = "Capitol " + cod, Cheltuiala = true, Functionare = true,
            AnValabilDeLa = deLa, AnValabilPanaLa = panaLa, SursaIds = new List<int> { sursaId }
        });

    /// <summary>
    /// A Buget code may change freely until a template row's Denumiri JSON names it, and it unlocks
    /// again once that template is deleted.
    /// </summary>
    [Fact]
    public async Task Buget_code_is_locked_while_a_template_row_names_it()
    {
        using var scope = factory.Services.CreateScope();
        var bugete = Get<IBugetService>(scope);
        var sabloane = Get<ISablonBugetService>(scope);
        // Two-digit code from 10 to 99; alt is always a different two-digit code, so the later
        // edit really changes the code.
        var cod = Rnd.Next(10, 100).ToString();
        var alt = cod == "99" ? "98" : "99";

        // The code is sent padded with spaces, and the next assertion expects it stored trimmed.
        var add = await bugete.Add(new BugetDTO { Cod = $" {cod} ", Denumire = "Buget " + Sfx() });
        Assert.False(add.Err, add.Message);
        Assert.Equal(cod, bugete.Query().Single(b => b.Id == add.Id).Cod);
        // A code with a letter is rejected with InvalidFormat.
        Assert.Equal("Contabilitate.InvalidFormat", (await bugete.Add(new BugetDTO { Cod = "1A", Denumire = "x" })).Code);

        // The flag is false and the unit id is random from 1,000,000 up; the same caller is passed
        // to every template call so it can later delete its own template.
        var unit = new ContabilitateCaller(false, Rnd.Next(1_000_000, int.MaxValue));
        var sablon = await sabloane.Add(new SablonBugetDTO { Denumire = "Sablon " + Sfx(), DataValabilDeLa = new DateOnly(2024, 1, 1) }, unit);
        // The doubled braces are escapes in the interpolated string; the JSON array's "buget" key
        // carries the code, and that reference is what the following assertions expect to lock the
        // Buget.
        var rand = await sabloane.AddRand(new SablonRandDTO
        {
            SablonId = sablon.Id, Cod = "1.1", Denumire = "Plati", Tip = "cheltuiala",
            Denumiri = $"[{{\"buget\": \"{cod}\", \"sectiune\": \"F\", \"denumire\": \"Plati {cod}\"}}]"
        }, unit);
        Assert.False(rand.Err, rand.Message);

        // Once the row exists, CodBlocat reads true.
        Assert.True((await bugete.GetById(add.Id)).CodBlocat);
        // Changing the code is refused with BugetCodInUse, while the next edit, which keeps the
        // code and only renames, succeeds.
        var locked = await bugete.Edit(add.Id, new BugetDTO { Cod = alt, Denumire = "Redenumit" });
        Assert.Equal("Contabilitate.BugetCodInUse", locked.Code);
        Assert.False((await bugete.Edit(add.Id, new BugetDTO { Cod = cod, Denumire = "Redenumit" })).Err);

        // Deleting the template removes the only reference, so the code is free again; the rename
        // made while locked is expected to have been kept.
        Assert.False((await sabloane.Delete(sablon.Id, unit)).Err);
        var free = await bugete.GetById(add.Id);
        Assert.Equal(("Redenumit", cod, false), (free.Denumire, free.Cod, free.CodBlocat));
        Assert.False((await bugete.Edit(add.Id, new BugetDTO { Cod = alt, Denumire = "Redenumit" })).Err);
        Assert.Equal(alt, (await bugete.GetById(add.Id)).Cod);
    }

    /// <summary>
    /// A sector's code is editable until a unit detail points at the sector.
    /// </summary>
    [Fact]
    public async Task Sector_code_is_locked_once_unit_details_use_it()
    {
        using var scope = factory.Services.CreateScope();
        var sectoare = Get<ISectorBugetarService>(scope);
        var db = Get<IAuthApplicationDbContext>(scope);

        // TextFormular is whitespace only; the edit below leaves it unset and the stored value is
        // expected to be null.
        var add = await sectoare.Add(new SectorBugetarDTO { Cod = "01", Denumire = "Sector " + Sfx(), TextFormular = " " });
        Assert.False(add.Err, add.Message);
        // No unit uses the sector yet, so changing "01" to "02" is allowed.
        Assert.False((await sectoare.Edit(add.Id, new SectorBugetarDTO { Cod = "02", Denumire = "Sector" })).Err);
        var stored = await sectoare.GetById(add.Id);
        Assert.Equal(("02", null, false), (stored.Cod, stored.TextFormular, stored.CodBlocat));

        // EF Core inserts the nested Language and AuthUnitDetail together with the unit in one
        // SaveChangesAsync, giving the sector its first user.
        db.AuthUnits.Add(new AuthUnit
        {
            Name = "Unit " + Sfx(), Language = new AuthLanguage { Name = "Romana" },
            AuthUnitDetail = new AuthUnitDetail { SectorBugetarId = add.Id }
        });
        await db.SaveChangesAsync();

        Assert.True((await sectoare.GetById(add.Id)).CodBlocat);
        // After the refused edit the stored code stays "02".
        Assert.Equal("Contabilitate.SectorCodInUse", (await sectoare.Edit(add.Id, new SectorBugetarDTO { Cod = "03", Denumire = "Sector" })).Code);
        Assert.Equal("02", (await sectoare.GetById(add.Id)).Cod);
    }

    /// <summary>
    /// A financing source keeps one detail per type, and the accounts in each detail must exist in
    /// the account chart.
    /// </summary>
    [Fact]
    public async Task SursaFinantare_keeps_accounts_per_type_checked_against_the_chart()
    {
        using var scope = factory.Services.CreateScope();
        var surse = Get<ISursaFinantareService>(scope);
        // A seven-character account starting with 9 is added to the chart first, so the details
        // that name it pass the chart check.
        var cont = "9" + Rnd.Next(100000, 999999);
        Assert.False((await Get<IPlanContIpService>(scope).Add(new PlanContIpDTO
        { Cont = cont, Denumire = "Cont", Tip = "A", ClasifFct = "N", AnValabilDeLa = 2000 })).Err);

        // Each (Tip, Plata) pair becomes one detail, and every detail gets the chart account as
        // ContIncasare.
        SursaFinantareDTO Dto(string cod, int? bugetId, params (string Tip, string Plata)[] d) => new()
        {
            Cod = cod, Denumire = "Sursa " + Sfx(), BugetId = bugetId,
            Detalii = d.Select(x => new SursaFinantareDetaliuDTO { Tip = x.Tip, ContPlata = x.Plata, ContIncasare = cont }).ToList()
        };
        var buget = await Get<IBugetService>(scope).Add(new BugetDTO { Cod = "01", Denumire = "Buget" });
        // Both the code and one payment account are padded; the stored values are expected
        // trimmed, and details added as venit then cheltuiala come back as cheltuiala then venit.
        var add = await surse.Add(Dto(" G ", buget.Id, ("venit", cont), ("cheltuiala", $" {cont} ")));
        Assert.False(add.Err, add.Message);
        var stored = await surse.GetById(add.Id);
        Assert.Equal(("G", "Buget"), (stored.Cod, stored.BugetDenumire));
        Assert.Equal(new[] { "cheltuiala", "venit" }, stored.Detalii.Select(d => d.Tip));
        Assert.All(stored.Detalii, d => Assert.Equal(cont, d.ContPlata));

        // The edit replaces both details with a single cheltuiala detail whose payment account is
        // null, and clears the Buget link.
        Assert.False((await surse.Edit(add.Id, Dto("G", null, ("cheltuiala", null)))).Err);
        stored = await surse.GetById(add.Id);
        Assert.Equal(("cheltuiala", null, cont), (stored.Detalii.Single().Tip, stored.Detalii[0].ContPlata, stored.Detalii[0].ContIncasare));

        // A two-character code fails with Title Sursa.InvalidCod, while AddSursa's one-character
        // codes pass.
        Assert.Equal("Sursa.InvalidCod", (await surse.Add(Dto("GH", null))).Title);
        // Two details of the same type are refused.
        Assert.Equal("Sursa.InvalidDetalii", (await surse.Add(Dto("G", null, ("venit", cont), ("venit", cont)))).Title);
        // A five-character prefix of the account is not in the chart; ErrCodes["field"] names the
        // failing field as the type followed by ContPlata, here "excedentContPlata".
        var contInvalid = await surse.Add(Dto("G", null, ("excedent", cont[..5])));
        Assert.Equal(("Contabilitate.ContInvalid", "excedentContPlata"), (contInvalid.Title, contInvalid.ErrCodes["field"]));
        var missing = await surse.Edit(int.MaxValue, Dto("G", null));
        Assert.True(missing.Err, missing.Message);
        // A Buget id that does not exist is expected to fail with Contabilitate.InUse.
        var noBuget = await surse.Add(Dto("G", -1));
        Assert.Equal((true, "Contabilitate.InUse"), (noBuget.Err, noBuget.Code));
    }

    /// <summary>
    /// A chapter needs a parent chapter valid in every one of its years, though that cover may come
    /// from several versions of the parent.
    /// </summary>
    [Fact]
    public async Task Capitol_tree_over_years_needs_a_parent_covering_every_year()
    {
        using var scope = factory.Services.CreateScope();
        var capitole = Get<ICapitolService>(scope);
        var y = RandomYear();
        var sursa = await AddSursa(scope, 'K');
        // Two-digit root; children take four-digit codes made by appending two digits.
        var root = Rnd.Next(10, 100).ToString();

        // The parent is split over two versions; together they cover the child.
        var v1 = await AddCapitol(scope, root, y, (short)(y + 1), sursa);
        var v2 = await AddCapitol(scope, root, (short)(y + 2), (short)(y + 4), sursa);
        // The child runs y+1 to y+3: year y+1 lies in v1 (y to y+1) and y+2 to y+3 in v2 (y+2 to
        // y+4), so neither version covers it alone but together they do.
        var child = await AddCapitol(scope, root + "01", (short)(y + 1), (short)(y + 3), sursa);
        Assert.All(new[] { v1, v2, child }, r => Assert.False(r.Err, r.Message));

        // Starting at y-1 is one year before v1 begins, so no parent covers that year.
        Assert.Equal("Capitol.ParinteLipsa", (await AddCapitol(scope, root + "02", (short)(y - 1), y, sursa)).Title);
        // An open-ended child outlives v2, which ends at y+4.
        Assert.Equal("Capitol.ParinteLipsa", (await AddCapitol(scope, root + "02", (short)(y + 3), null, sursa)).Title);
        // A three-character code fails with CodLungime, while the two- and four-character codes
        // above pass.
        Assert.Equal("Capitol.CodLungime", (await AddCapitol(scope, "123", y, null, sursa)).Code);
        // An otherwise empty DTO with no sources is expected to report SursaRequired.
        Assert.Equal("Capitol.SursaRequired", (await capitole.Add(new CapitolDTO { Capitol = root })).Code);
        // Setting both Venit and Cheltuiala is refused with InvalidTip.
        Assert.Equal("Capitol.InvalidTip", (await capitole.Add(new CapitolDTO
        { Capitol = root, Denumire = "x", Venit = true, Cheltuiala = true, Functionare = true, AnValabilDeLa = y, SursaIds = new List<int> { sursa } })).Code);

        // Tree for year y+1, with 0 and 1000 as paging arguments; only versions valid that year
        // appear, so v1 and the child are present and v2 is not.
        var page = await capitole.GetTreePage((short)(y + 1), 0, 1000);
        var pRow = page.Data.Single(d => d.Id == v1.Id);
        var cRow = page.Data.Single(d => d.Id == child.Id);
        // The root has no ParentCode and the child's ParentCode is the root's code; the child is
        // expected at Nivel 2 with TipCapitol 210201.
        Assert.Equal((true, null, root, (short)2, 210201), (pRow.HasChildren, pRow.ParentCode, cRow.ParentCode, cRow.Nivel, cRow.TipCapitol));
        Assert.DoesNotContain(page.Data, d => d.Id == v2.Id);

        var lookup = capitole.QueryCapitoleSurse().Single(l => l.CapitolId == child.Id);
        // The lookup Key joins chapter id and source id with a dash, for example 57-12, and Sursa
        // holds the source's code.
        Assert.Equal(($"{child.Id}-{sursa}", "K"), (lookup.Key, lookup.Sursa));

        var parent = await capitole.GetById(v1.Id);
        Assert.Equal((true, true, sursa), (parent.AreCopii, parent.CodBlocat, parent.SursaIds.Single()));
        // Picks 99, or 98 when the root is 99, so the code really changes.
        parent.Capitol = root == "99" ? "98" : "99";
        Assert.Equal("Contabilitate.CapitolCodInUse", (await capitole.Edit(v1.Id, parent)).Code);
    }

    /// <summary>
    /// Marking a leaf chapter as used for a unit also writes a structure row for its parent, and
    /// the parent row goes away with the leaf.
    /// </summary>
    [Fact]
    public async Task CapitolFolosit_rebuilds_the_parent_structure_rows()
    {
        using var scope = factory.Services.CreateScope();
        var folosite = Get<ICapitolFolositService>(scope);
        var db = Get<IAuthApplicationDbContext>(scope);
        var y = RandomYear();
        var caller = new ContabilitateCaller(false, Rnd.Next(1_000_000, int.MaxValue));
        var sursa = await AddSursa(scope, 'F');
        // Linking the unit to the source directly is what makes GetSurseUnitate return it.
        db.AuthUnitBudgetSources.Add(new AuthUnitBudgetSource { UnitId = caller.UnitId, SursaFinantareId = sursa });
        await db.SaveChangesAsync();
        var root = Rnd.Next(10, 100).ToString();
        var parentId = (await AddCapitol(scope, root, y, (short)(y + 4), sursa)).Id;
        var leafId = (await AddCapitol(scope, root + "01", y, (short)(y + 4), sursa)).Id;

        Assert.Equal(sursa, (await folosite.GetSurseUnitate(caller)).Single().Id);
        // Candidates valid on January 1 of year y; the leaf is a Frunza whose ParentKey equals the
        // parent candidate's Key, and the parent is not a Frunza.
        var candidati = await folosite.GetCandidati(new DateOnly(y, 1, 1), null, caller);
        var leaf = candidati.Single(c => c.CapitolId == leafId);
        Assert.Equal((true, candidati.Single(c => c.CapitolId == parentId).Key, false), (leaf.Frunza, leaf.ParentKey, candidati.Single(c => c.CapitolId == parentId).Frunza));

        // Builds a request that marks one chapter for the source from March 1 of year y.
        CapitoleFolositeAddDTO Bifa(int capitolId) => new()
        {
            DataValabilDeLa = new DateOnly(y, 3, 1),
            Randuri = new List<CapitoleFolositeRandDTO> { new() { CapitolId = capitolId, SursaFinantareId = sursa } }
        };
        // A non-leaf chapter is refused, and marking the same leaf twice is refused with
        // DejaFolosit.
        Assert.Equal("CapitolFolosit.NuEsteFrunza", (await folosite.AddMultiple(Bifa(parentId), caller)).Title);
        var add = await folosite.AddMultiple(Bifa(leafId), caller);
        Assert.False(add.Err, add.Message);
        Assert.Equal("CapitolFolosit.DejaFolosit", (await folosite.AddMultiple(Bifa(leafId), caller)).Title);

        var rows = await folosite.Query(caller).ToListAsync();
        // The end date is December 31 of the chapters' last year, y+4.
        var end = new DateOnly(y + 4, 12, 31);
        // Two rows are expected in this order: the parent as a structure row, then the leaf, both
        // from March 1 of y to the end date.
        Assert.Equal(new[] { (root, true, new DateOnly(y, 3, 1), (DateOnly?)end), (root + "01", false, new DateOnly(y, 3, 1), end) },
            rows.Select(r => (r.Capitol, r.Structura, r.DataValabilDeLa, r.DataValabilPanaLa)));
        // On June 1 the leaf is now reported as Folosit.
        Assert.True((await folosite.GetCandidati(new DateOnly(y, 6, 1), null, caller)).Single(c => c.CapitolId == leafId).Folosit);

        // The structure row can't be deleted on its own; deleting the leaf row empties the whole
        // list, parent row included.
        Assert.Equal("CapitolFolosit.Structura", (await folosite.Delete(rows[0].Id, caller)).Code);
        Assert.False((await folosite.Delete(rows[1].Id, caller)).Err);
        Assert.Empty(await folosite.Query(caller).ToListAsync());
    }

    /// <summary>
    /// A detail code needs a parent valid over all of its years, and a used parent code is locked.
    /// </summary>
    [Fact]
    public async Task DetalierCheltuiala_tree_with_parents_valid_in_every_year()
    {
        using var scope = factory.Services.CreateScope();
        var detalieri = Get<IDetalierCheltuialaService>(scope);
        var y = RandomYear();
        DetalierCheltuialaDTO Dto(string cod, short nivel, string parinte, short? panaLa) => new()
        {
            Cod = cod, Denumire = "Detaliere " + cod, CodParinte = parinte, Nivel = nivel, Semn = 1, Functionare = true,
            CodFormular = "F1", AnValabilDeLa = y, AnValabilPanaLa = panaLa
        };
        // Four-character child code made of "90" and two random digits, placed under the root
        // "90".
        var cod = "90" + Rnd.Next(10, 100);

        var root = await detalieri.Add(Dto("90", 0, null, (short)(y + 2)));
        // The parent code is padded; the stored CodParinte is expected to be "90".
        var child = await detalieri.Add(Dto(cod, 2, " 90 ", (short)(y + 2)));
        Assert.False(root.Err || child.Err, root.Message + child.Message);

        // Asking for possible parents for years y to y+2 at level 2 is expected to include the
        // root.
        Assert.Contains(await detalieri.GetParinti(y, (short)(y + 2), 2), p => p.Cod == "90");
        // The child would last until y+5, past the root's y+2, so its parent is invalid.
        Assert.Equal("Contabilitate.DetaliereParinteInvalid", (await detalieri.Add(Dto(cod, 2, "90", (short)(y + 5)))).Code);
        Assert.Equal("Contabilitate.Required", (await detalieri.Add(Dto(null, 2, "90", y))).Code);
        Assert.Equal("Contabilitate.InvalidFormat", (await detalieri.Add(Dto("9A", 0, null, y))).Code);
        // Level 3 with parent "90" is refused as InvalidNivel.
        Assert.Equal("Detaliere.InvalidNivel", (await detalieri.Add(Dto(cod, 3, "90", y))).Code);
        // A level 0 code "12" with no parent is refused, while "90" at level 0 was accepted.
        Assert.Equal("Detaliere.ParentRequired", (await detalieri.Add(Dto("12", 0, null, y))).Code);

        var page = await detalieri.GetTreePage((short)(y + 1), 0, 1000);
        var c = page.Data.Single(d => d.Id == child.Id);
        Assert.Equal(("90", "90"), (c.CodParinte, c.ParentCode));
        Assert.Contains(page.Data, d => d.Cod == "90" && d.HasChildren);

        Assert.True((await detalieri.GetById(root.Id)).CodBlocat);
        // The root has a child, so changing its code is refused with DetaliereCodInUse.
        Assert.Equal("Contabilitate.DetaliereCodInUse", (await detalieri.Edit(root.Id, Dto("00", -1, null, (short)(y + 2)))).Code);
    }

    /// <summary>
    /// Accounts form a tree by code prefix; only leaf accounts are selectable, and a parent
    /// account's code is locked.
    /// </summary>
    [Fact]
    public async Task PlanContIp_tree_selectable_accounts_and_locked_codes()
    {
        using var scope = factory.Services.CreateScope();
        var plan = Get<IPlanContIpService>(scope);
        var db = Get<IAuthApplicationDbContext>(scope);
        var y = RandomYear();
        // Collects every three-character prefix already in the chart, so the test can pick a
        // prefix no other row uses.
        var used = db.CommonNomenclatorPlanConturiIps.Select(x => x.Cont.Substring(0, 3)).Distinct().ToHashSet();
        // Range(100, 900) yields 100 to 999; ordering by a random key shuffles them before taking
        // the first unused one.
        var p = Enumerable.Range(100, 900).Select(i => i.ToString()).OrderBy(_ => Rnd.Next()).First(c => !used.Contains(c));
        PlanContIpDTO Dto(string cont, string tip = "A", string clasif = "N") =>
            new() { Cont = cont, Denumire = "Cont " + cont, Tip = tip, ClasifFct = clasif, AnValabilDeLa = y };

        var ids = new List<int>();
        // Three levels by length: p (three characters), p+"01" (five) and p+"0100" (seven).
        foreach (var code in new[] { p, p + "01", p + "0100" })
        {
            var r = await plan.Add(Dto(code));
            Assert.False(r.Err, r.Message);
            ids.Add(r.Id);
        }

        var page = await plan.GetTreePage(y, 0, 1000);
        Assert.Equal(new[] { (ids[0], (string)null, true), (ids[1], p, true), (ids[2], p + "01", false) },
            page.Data.Where(d => ids.Contains(d.Id)).Select(d => (d.Id, d.ParentCode, d.HasChildren)));
        var leaf = await plan.GetById(ids[2]);
        // Clasa, Grupa and Sintetic are the first one, two and three characters of the account,
        // for example 512 for 5120100.
        Assert.Equal((p[..1], p[..2], p, (short?)3, false), (leaf.Clasa, leaf.Grupa, leaf.Sintetic, leaf.Nivel, leaf.CodBlocat));
        // Among accounts starting with p, only the leaf is selectable for years y to y+1.
        Assert.Equal(new[] { p + "0100" }, plan.QuerySelectabile(y, (short)(y + 1)).Where(c => c.Cont.StartsWith(p)).Select(c => c.Cont));

        Assert.True((await plan.GetById(ids[0])).CodBlocat);
        Assert.Equal("Contabilitate.ContCodInUse", (await plan.Edit(ids[0], Dto(p == "999" ? "998" : "999"))).Code);
        // A four-character account is not an accepted length.
        Assert.Equal("Contabilitate.InvalidFormat", (await plan.Add(Dto("1234"))).Code);
        Assert.Equal("PlanContIp.InvalidTip", (await plan.Add(Dto(p, "X"))).Title);
        // ClasifFct "V+C" is expected to need an economic classification that this DTO does not
        // set.
        Assert.Equal("Contabilitate.ContClasifEcRequired", (await plan.Add(Dto(p, clasif: "V+C"))).Code);
    }

    /// <summary>
    /// Covers a standard template's rows and formulas, copying the standard into a unit template,
    /// and closing one standard when a newer one starts.
    /// </summary>
    [Fact]
    public async Task SablonBuget_rows_formulas_copy_of_the_standard_and_versions()
    {
        using var scope = factory.Services.CreateScope();
        var sabloane = Get<ISablonBugetService>(scope);
        var db = Get<IAuthApplicationDbContext>(scope);
        var y = RandomYear();
        // Flag true with unit id 0; this caller creates and edits the standard template.
        var admin = new ContabilitateCaller(true, 0);
        var unit = new ContabilitateCaller(false, Rnd.Next(1_000_000, int.MaxValue));
        // A Denumiri array with no "buget" key.
        const string denumiri = "[{\"sectiune\": \"F\", \"denumire\": \"Functionare\"}]";

        var std = (await sabloane.Add(new SablonBugetDTO { Denumire = "Standard", IsStandard = true, DataValabilDeLa = new DateOnly(y, 1, 1) }, admin)).Id;
        var r1 = (await sabloane.AddRand(new SablonRandDTO { SablonId = std, Cod = "1", Denumire = "Venituri", Tip = "venit", Ordine = 1, Denumiri = denumiri }, admin)).Id;
        var r2 = (await sabloane.AddRand(new SablonRandDTO { SablonId = std, Cod = "2", Denumire = "Total", Tip = "venit", Ordine = 2 }, admin)).Id;
        // r1's formula takes chapter 3001 with sign +1, and r2's formula subtracts row r1.
        Assert.False((await sabloane.AddFormula(new SablonFormulaDTO { RandId = r1, Semn = 1, Capitol = "3001" }, admin)).Err);
        Assert.False((await sabloane.AddFormula(new SablonFormulaDTO { RandId = r2, Semn = -1, RandReferitId = r1 }, admin)).Err);

        // CopyStandard copies the standard's rows and formulas into the unit's template.
        var copy = await sabloane.Add(new SablonBugetDTO { Denumire = "Unitate", DataValabilDeLa = new DateOnly(y, 7, 1), CopyStandard = true }, unit);
        Assert.False(copy.Err, copy.Message);
        var rows = await sabloane.GetRanduri(copy.Id, unit);
        Assert.Equal(new[] { ("1", "venit"), ("2", "venit") }, rows.Select(r => (r.Cod, r.Tip)));
        Assert.Contains("Functionare", rows[0].Denumiri);
        var term = (await sabloane.GetFormule(rows[1].Id, unit)).Single();
        // In the copy, the formula points at the copied row rather than at r1 from the standard.
        Assert.Equal((rows[1].Id, (short)-1, (int?)rows[0].Id), (term.RandId, term.Semn, term.RandReferitId));
        // A term may reference only a row of its own template, not one of the standard it was copied from.
        Assert.Equal("Sablon.InvalidRandReferit", (await sabloane.AddFormula(new SablonFormulaDTO { RandId = rows[1].Id, Semn = 1, RandReferitId = r1 }, unit)).Code);
        Assert.Equal("Sablon.InvalidRandReferit", (await sabloane.EditFormula(term.Id, new SablonFormulaDTO { Semn = -1, RandReferitId = r1 }, unit)).Code);
        // Both refused changes left the copied formula unchanged.
        Assert.Equal(rows[0].Id, (await sabloane.GetFormule(rows[1].Id, unit)).Single().RandReferitId);
        // For year y the unit sees the standard first and then its own copy.
        Assert.Equal(new[] { std, copy.Id }, (await sabloane.GetList(unit, y, false)).Select(s => s.Id));

        var next = await sabloane.Add(new SablonBugetDTO { Denumire = "Standard 2", IsStandard = true, DataValabilDeLa = new DateOnly(y + 1, 1, 1) }, admin);
        // A newer standard from January 1 of y+1 closes the old one on December 31 of y.
        Assert.Equal(new DateOnly(y, 12, 31), (await sabloane.GetById(std, admin)).DataValabilPanaLa);

        // Failures come back as errors: forbidden, not found, invalid row or term.
        Assert.Equal("Sablon.Forbidden", (await sabloane.Edit(std, new SablonBugetDTO { Denumire = "x", DataValabilDeLa = new DateOnly(y, 1, 1) }, unit)).Title);
        Assert.True((await sabloane.Edit(int.MaxValue, new SablonBugetDTO(), admin)).Err);
        Assert.True((await sabloane.DeleteFormula(int.MaxValue, admin)).Err);
        // Tip "alt" is neither venit nor cheltuiala and is refused.
        var badTip = await sabloane.AddRand(new SablonRandDTO { SablonId = std, Denumire = "x", Tip = "alt" }, admin);
        Assert.Equal((true, "Sablon.InvalidTip"), (badTip.Err, badTip.Code));
        // A Denumiri entry with only a "cont" key fails as InvalidDenumiri.
        Assert.Equal("Sablon.InvalidDenumiri", (await sabloane.AddRand(new SablonRandDTO { SablonId = std, Denumire = "x", Tip = "venit", Denumiri = "[{\"cont\": \"1\"}]" }, admin)).Code);
        var self = await sabloane.AddFormula(new SablonFormulaDTO { RandId = r1, Semn = 1, RandReferitId = r1 }, admin);
        Assert.Equal((true, "Sablon.SelfReference"), (self.Err, self.Code));
        // Deleting r1 also removes r2's formula that referenced it, so r2 has no formulas left.
        Assert.False((await sabloane.DeleteRand(r1, admin)).Err);
        Assert.Empty(await sabloane.GetFormule(r2, admin));

        // Deletes the unit copy, the newer standard and the original standard, in that order.
        foreach (var (id, caller) in new[] { (copy.Id, unit), (next.Id, admin), (std, admin) })
            Assert.False((await sabloane.Delete(id, caller)).Err);
        // After the deletes, no formula rows remain for either standard row.
        Assert.False(await db.CommonSabloaneBugetFormules.AnyAsync(f => f.CommonSabloaneBugetRanduriId == r1 || f.CommonSabloaneBugetRanduriId == r2));
    }

    /// <summary>
    /// Note types belong to a numbered group sharing one group name, and a type's code is fixed
    /// once created.
    /// </summary>
    [Fact]
    public async Task TipNotaContabila_groups_and_duplicate_codes()
    {
        using var scope = factory.Services.CreateScope();
        var tipuri = Get<ITipNotaContabilaService>(scope);
        var grupa = Rnd.Next(100, 1000);
        // The code's leading digits are the group number, for example group 123 and code 123456; a
        // mismatch is refused with TipNotaCodGrupa below.
        var cod = grupa * 1000 + Rnd.Next(0, 999);
        TipNotaContabilaDTO Dto(int c, string grupaDenumire) => new()
        { Cod = c, Denumire = "Nota " + c, GrupaCod = grupa, GrupaDenumire = grupaDenumire, PermiteManual = true };

        var first = await tipuri.Add(Dto(cod, "Grupa " + Sfx()));
        // The second type in the same group sends a different group name, yet both types and
        // GetGrupe are expected to report one shared name.
        var second = await tipuri.Add(Dto(cod + 1, "Alt nume"));
        Assert.False(first.Err || second.Err, first.Message + second.Message);
        var stored = await tipuri.GetById(first.Id);
        Assert.Equal(stored.GrupaDenumire, (await tipuri.GetById(second.Id)).GrupaDenumire);
        Assert.Equal(stored.GrupaDenumire, (await tipuri.GetGrupe()).Single(g => g.GrupaCod == grupa).GrupaDenumire);

        // The edit sends a null group name and only changes Denumiri's sibling field Denumire.
        var edit = Dto(cod, null);
        edit.Denumire = "Nota noua";
        Assert.False((await tipuri.Edit(first.Id, edit)).Err);
        Assert.Equal("Nota noua", (await tipuri.GetById(first.Id)).Denumire);
        // The same DTO with a new code is refused as read-only.
        edit.Cod = cod + 2;
        Assert.Equal("Contabilitate.TipNotaCodReadOnly", (await tipuri.Edit(first.Id, edit)).Code);
        Assert.Equal("Contabilitate.TipNotaCodGrupa", (await tipuri.Add(new TipNotaContabilaDTO { Cod = 1, Denumire = "x", GrupaCod = 2, GrupaDenumire = "g" })).Code);
        // Reusing the first type's code is refused as a duplicate.
        var duplicate = await tipuri.Add(Dto(cod, "x"));
        Assert.Equal((true, "Contabilitate.Duplicate"), (duplicate.Err, duplicate.Code));
    }

    /// <summary>
    /// CPV codes form a three-level tree whose parents must cover every year of their children.
    /// </summary>
    [Fact]
    public async Task Cpv_tree_and_ancestors_valid_in_every_year()
    {
        using var scope = factory.Services.CreateScope();
        var cpv = Get<ICpvService>(scope);
        var y = RandomYear();
        var d = Rnd.Next(10, 100).ToString();
        CpvDTO Dto(string cod, string parinte, short? panaLa = null) => new()
        { Cod = cod, CodParinte = parinte, Denumire = "CPV " + cod, AnValabilDeLa = y, AnValabilPanaLa = panaLa ?? (short)(y + 4) };
        // Each code is eight digits, a dash and a check digit, all built from the random two-digit
        // prefix d.
        string divizie = d + "000000-1", grup = d + "100000-2", clasa = d + "110000-3";

        var ids = new List<int>();
        foreach (var (cod, parinte) in new[] { (divizie, (string)null), (grup, divizie), (clasa, grup) })
        {
            var r = await cpv.Add(Dto(cod, parinte));
            Assert.False(r.Err, r.Message);
            ids.Add(r.Id);
        }

        var stored = await cpv.GetById(ids[2]);
        // CodNumeric is the part before the dash and CifraControl the digit after it; the third
        // level has Nivel 3.
        Assert.Equal((d + "110000", "3", (short)3), (stored.CodNumeric, stored.CifraControl, stored.Nivel));
        // Ancestors come nearest first: the group, then the division.
        Assert.Equal(new[] { grup, divizie }, (await cpv.GetParinti(clasa, y, (short)(y + 4))).Select(p => p.Cod));
        var page = await cpv.GetTreePage((short)(y + 2), 0, 1000);
        Assert.Equal(new[] { (divizie, (string)null, true), (grup, divizie, true), (clasa, grup, false) },
            page.Data.Where(x => ids.Contains(x.Id)).Select(x => (x.Cod, x.ParentCode, x.HasChildren)));

        // The new code would last until y+6, past the parent's y+4.
        Assert.Equal("Contabilitate.CpvParinteInvalid", (await cpv.Add(Dto(d + "120000-4", grup, (short)(y + 6)))).Code);
        Assert.Equal("Contabilitate.CpvParinteRequired", (await cpv.Add(Dto(d + "120000-4", null))).Code);
        // A division-level code placed under a group is refused as an invalid parent.
        Assert.Equal("Contabilitate.CpvParinteInvalid", (await cpv.Add(Dto(d + "000000-1", grup))).Code);
        Assert.Equal("Contabilitate.InvalidFormat", (await cpv.Add(Dto("1234", null))).Code);
        // Changing an existing CPV code is refused as read-only.
        Assert.Equal("Contabilitate.CpvCodReadOnly", (await cpv.Edit(ids[2], Dto(d + "120000-4", grup))).Code);
    }

    /// <summary>
    /// Supplementary CPV codes are stored trimmed and their parts are derived from the code.
    /// </summary>
    [Fact]
    public async Task CpvSuplimentar_codes_and_computed_parts()
    {
        using var scope = factory.Services.CreateScope();
        var cpv = Get<ICpvSuplimentarService>(scope);
        // Two capital letters, two digits, a dash and a digit, for example QK42-7; Next's upper
        // bound is exclusive, hence 'Z' + 1.
        var cod = $"{(char)Rnd.Next('A', 'Z' + 1)}{(char)Rnd.Next('A', 'Z' + 1)}{Rnd.Next(10, 100)}-{Rnd.Next(0, 10)}";
        CpvSuplimentarDTO Dto(string c, string denumire) => new() { Cod = c, Denumire = denumire, AnValabilDeLa = 2020 };

        var add = await cpv.Add(Dto(cod, "Metal"));
        Assert.False(add.Err, add.Message);
        // The padded code still matches the stored one, so the edit only changes the name.
        Assert.False((await cpv.Edit(add.Id, Dto($" {cod} ", "Metal nou"))).Err);
        var stored = await cpv.GetById(add.Id);
        // Sectiune is the first letter, Grupa the first two, and CifraControl the last character.
        Assert.Equal((cod, "Metal nou", cod[..1], cod[..2], cod[^1..]), (stored.Cod, stored.Denumire, stored.Sectiune, stored.Grupa, stored.CifraControl));

        // A different code on edit is refused as read-only.
        Assert.Equal("Contabilitate.CpvCodReadOnly", (await cpv.Edit(add.Id, Dto("ZZ99-9", "x"))).Code);
        // One letter and one digit before the dash is not the accepted format.
        Assert.Equal("Contabilitate.InvalidFormat", (await cpv.Add(Dto("A1-1", "x"))).Code);
        Assert.True((await cpv.Edit(int.MaxValue, Dto(cod, "x"))).Err);
    }

    /// <summary>
    /// ContabilitateDb.SaveAsync turns missing and too long values into error codes and clears the
    /// tracked changes after a failed save.
    /// </summary>
    [Fact]
    public async Task ContabilitateDb_maps_missing_and_too_long_values_and_clears_the_failed_changes()
    {
        using var scope = factory.Services.CreateScope();
        var db = Get<IAuthApplicationDbContext>(scope);

        // Denumire is left unset, so the save fails with Required.
        db.CommonNomenclatorBugetes.Add(new CommonNomenclatorBugete { Cod = "01" });
        var required = await ContabilitateDb.SaveAsync(db.Instance, "ok");
        Assert.Equal((true, "Contabilitate.Required"), (required.Err, required.Code));
        // The failed entity is detached, so it can't break the later saves in this scope.
        Assert.Empty(db.Instance.ChangeTracker.Entries());

        db.CommonNomenclatorBugetes.Add(new CommonNomenclatorBugete { Cod = "001", Denumire = "x" });
        // A three-character Cod exceeds the column length and fails with TooLong.
        Assert.Equal("Contabilitate.TooLong", (await ContabilitateDb.SaveAsync(db.Instance, "ok")).Code);

        var ok = new CommonNomenclatorBugete { Cod = "01", Denumire = "Buget " + Sfx() };
        db.CommonNomenclatorBugetes.Add(ok);
        Assert.False((await ContabilitateDb.SaveAsync(db.Instance, "ok", 7)).Err);
        // Exactly one row with this unique name was saved.
        Assert.Equal(1, await db.CommonNomenclatorBugetes.CountAsync(b => b.Denumire == ok.Denumire));
    }
}
