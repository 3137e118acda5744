/*
 * Reads and writes account records in the CommonNomenclatorPlanConturiIps table through one shared
 * database context. Query projects rows into untracked DTOs and is reused by GetTreePage, GetById
 * and QuerySelectabile's neighbours. GetTreePage pages a tree in two steps: it builds lightweight
 * nodes for the accounts valid in a year, then loads full DTOs only for the ids on the requested
 * page. Add and Edit validate first, map the DTO onto an entity, and save through
 * ContabilitateDb.SaveAsync. Edit and GetById both use IsUsed, which decides whether an account's
 * code may still change.
 */
using Microsoft.EntityFrameworkCore;
using MelviLin.Models;
using MelviLin.Services.Common;
using DrasaRix.Interfaces;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User.DTOs;

namespace DrasaRix.Services
{
    public class PlanContIpService : IPlanContIpService
    {
        /// <summary>
        /// Every query and save in this service goes through this context; saves pass its Instance
        /// to ContabilitateDb.
        /// </summary>
        private IAuthApplicationDbContext _authApplicationDbContext;

        public PlanContIpService(IAuthApplicationDbContext db)
        {
            _authApplicationDbContext = db;
        }

        public IQueryable<PlanContIpDTO> Query()
        {
            // AsNoTracking keeps the projected rows out of change tracking. The char Tip becomes a
            // string, and Clasa is converted only when it is not null.
            return _authApplicationDbContext.CommonNomenclatorPlanConturiIps
                .AsNoTracking()
                .Select(e => new PlanContIpDTO
                {
                    Id = e.Id,
                    Cont = e.Cont,
                    Denumire = e.Denumire,
                    Tip = e.Tip.ToString(),
                    CodSector = e.CodSector,
                    SursaFinantare = e.SursaFinantare,
                    ClasifFct = e.ClasifFct,
                    ClasifEc = e.ClasifEc,
                    MultiClasificare = e.MultiClasificare,
                    AnValabilDeLa = e.AnValabilDeLa,
                    AnValabilPanaLa = e.AnValabilPanaLa,
                    Clasa = e.Clasa == null ? null : e.Clasa.ToString(),
                    Grupa = e.Grupa,
                    Sintetic = e.Sintetic,
                    Nivel = e.Nivel
                });
        }

        public async Task<TreePageDTO<PlanContIpDTO>> GetTreePage(short year, int skip, int take)
        {
            // An account is valid in the year when it starts on or before it and has no end year
            // or ends on or after it. The parent code drops the last two characters of codes
            // longer than three, so "40101" has parent "401" and "401" is a root.
            var nodes = await _authApplicationDbContext.CommonNomenclatorPlanConturiIps
                .AsNoTracking()
                .Where(e => e.AnValabilDeLa <= year && (e.AnValabilPanaLa == null || e.AnValabilPanaLa >= year))
                .OrderBy(e => e.Cont)
                .Select(e => new TreeNode
                {
                    Id = e.Id,
                    Code = e.Cont,
                    ParentCode = e.Cont.Length > 3 ? e.Cont.Substring(0, e.Cont.Length - 2) : null
                })
                .ToListAsync();

            // TreePaging.Page receives the sorted nodes and returns the page's ids, each id's
            // parent code, the ids that have children, and the root count.
            var page = TreePaging.Page(nodes, skip, take);

            // The second query loads full rows only for the page's ids and keys them by Id for
            // lookup.
            var rows = (await Query()
                    .Where(d => page.Ids.Contains(d.Id))
                    .ToListAsync())
                .ToDictionary(d => d.Id);

            var data = new List<PlanContIpDTO>();

            // The loop follows page.Ids, so the output keeps the page order. Ids that the second
            // query did not return are skipped.
            foreach (var id in page.Ids)
            {
                if (!rows.TryGetValue(id, out var dto))
                    continue;

                // Query leaves ParentCode and HasChildren unset, so they are filled from the
                // paging result here.
                dto.ParentCode = page.ParentOf[id];
                dto.HasChildren = page.WithChildren.Contains(id);

                data.Add(dto);
            }

            return new TreePageDTO<PlanContIpDTO>
            {
                Data = data,
                TotalRoots = page.TotalRoots
            };
        }

        public async Task<PlanContIpDTO?> GetById(int id)
        {
            var dto = await Query().FirstOrDefaultAsync(x => x.Id == id);
            // CodBlocat tells the caller whether the code is locked because the account is in use.
            if (dto != null)
                dto.CodBlocat = await IsUsed(dto.Cont);
            return dto;
        }

        public IQueryable<ContSelectabilDTO> QuerySelectabile(short anDeLa, short? anPanaLa)
            => ContabilitateConturi.Selectabile(_authApplicationDbContext, anDeLa, anPanaLa);

        // An account that is in use on any level must not change its code.

        private async Task<bool> IsUsed(string cont)
        {
            // Map stores trimmed codes, so the lookups compare against the trimmed value.
            var c = cont.Trim();

            // A longer code that starts with this one is a descendant, so "401" counts as used
            // when "40101" exists. The checks run in order, and the first match returns true
            // without running later queries.
            if (await _authApplicationDbContext.CommonNomenclatorPlanConturiIps
                    .AnyAsync(p => p.Cont.Length > c.Length && p.Cont.StartsWith(c)))
                return true;

            if (await _authApplicationDbContext.CommonNomenclatorCapitoles
                    .AnyAsync(x => x.ContMatricola == c || x.ContVenit == c))
                return true;

            if (await _authApplicationDbContext.CommonNomenclatorCapitoleDetaliiSurses
                    .AnyAsync(x => x.ContPlata == c || x.ContIncasare == c))
                return true;

            return await _authApplicationDbContext.CommonCapitoleFolosites
                .AnyAsync(x => x.ContPlata == c || x.ContIncasare == c
                    || x.ContMatricola == c || x.ContVenit == c);
        }

        public async Task<ResponseDetailDTO> Add(PlanContIpDTO dto)
        {
            // Validation runs before any database access, so invalid input never touches the
            // context.
            var error = Validate(dto);
            if (error != null)
                return error;

            var e = new CommonNomenclatorPlanConturiIp();
            Map(dto, e);
            _authApplicationDbContext.CommonNomenclatorPlanConturiIps.Add(e);

            var res = await ContabilitateDb.SaveAsync(_authApplicationDbContext.Instance, "Cont added successfully");
            // Id is copied only on success, after the save has given the new entity its key.
            if (!res.Err)
                res.Id = e.Id;

            return res;
        }

        public async Task<ResponseDetailDTO> Edit(int id, PlanContIpDTO dto)
        {
            var error = Validate(dto);
            if (error != null)
                return error;

            // FindAsync returns a tracked entity, so the changes that Map makes are written by the
            // save below.
            var e = await _authApplicationDbContext.CommonNomenclatorPlanConturiIps.FindAsync(id);
            if (e == null)
                return new ResponseDetailDTO("Cont not found", true);

            // The cont code is immutable once the account is in use anywhere.

            if ((dto.Cont?.Trim() ?? "") != e.Cont.Trim() && await IsUsed(e.Cont))
                return ContabilitateRules.Fail("The code of an account that is in use cannot be changed",
                    "Contabilitate.ContCodInUse");

            // Map runs only after the in-use check. It overwrites every mapped field, including
            // the code when that change is allowed.
            Map(dto, e);
            return await ContabilitateDb.SaveAsync(_authApplicationDbContext.Instance, "Cont updated successfully", id);
        }

        private static ResponseDetailDTO? Validate(PlanContIpDTO dto)
        {
            // ContabilitateRules.First yields the first failing rule or null. After it, the checks
            // are Tip, the allowed ClasifFct values, then the economic classification rule.
            var err = ContabilitateRules.First(
                ContabilitateRules.Matches(dto.Cont, ContabilitateRules.ContCod, "cont", true),
                ContabilitateRules.Length(dto.Denumire, 500, "denumire", true),
                ContabilitateRules.Years(dto.AnValabilDeLa, dto.AnValabilPanaLa, "an valabil"));
            if (err != null)
                return err;

            if (dto.Tip != "A" && dto.Tip != "P" && dto.Tip != "B")
                return new ResponseDetailDTO("Tip must be A, P or B", true, null, 0, "PlanContIp.InvalidTip");

            if (dto.ClasifFct != "N" && dto.ClasifFct != "V" && dto.ClasifFct != "C" && dto.ClasifFct != "V+C" && dto.ClasifFct != "EX")
                return ContabilitateRules.Fail("Invalid functional classification", "PlanContIp.InvalidClasif");

            // Contains('C') is true for both "C" and "V+C", but not for "EX". A null ClasifFct has
            // already failed the set check above.
            if (dto.ClasifFct.Contains('C') && !dto.ClasifEc)
                return ContabilitateRules.Fail("An account with functional classification C or V+C needs the economic classification",
                    "Contabilitate.ContClasifEcRequired");

            return null;
        }

        private static void Map(PlanContIpDTO dto, CommonNomenclatorPlanConturiIp e)
        {
            // Codes and names are stored trimmed, and a null becomes an empty string.
            e.Cont = dto.Cont?.Trim() ?? "";
            e.Denumire = dto.Denumire?.Trim() ?? "";
            // Validate has accepted only "A", "P" or "B", so the first character is the whole
            // value.
            e.Tip = dto.Tip[0];
            e.CodSector = dto.CodSector;
            e.SursaFinantare = dto.SursaFinantare;
            e.ClasifFct = dto.ClasifFct ?? "";
            e.ClasifEc = dto.ClasifEc;
            e.MultiClasificare = dto.MultiClasificare;
            e.AnValabilDeLa = dto.AnValabilDeLa;
            e.AnValabilPanaLa = dto.AnValabilPanaLa;
        }
    }
}
