/*
 * Manages the budget nomenclature table through the injected context. Query projects every row
 * ordered by code without tracking, and GetById loads one row and works out whether its code is
 * locked. Add and Edit validate the DTO, copy it onto the entity with trimming, and save through
 * ContabilitateDb.SaveAsync. Edit refuses a code change when IsUsed finds the budget referenced by
 * funding sources or template rows.
 */
using Microsoft.EntityFrameworkCore;
using DrasaRix.Interfaces;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User.DTOs;
using MelviLin.Models;
using MelviLin.Services.Common;

namespace DrasaRix.Services
{
	/// <summary>
	/// CRUD pentru nomenclatorul bugete. <see cref="BugetDTO.CodBlocat"/> se calculează la citire:
	/// codul nu poate fi modificat pentru bugetele deja folosite (surse de finanțare sau șabloane).
	/// </summary>
	public class BugetService : IBugetService
	{
		private IAuthApplicationDbContext arp;

		public BugetService(IAuthApplicationDbContext db)
		{
			arp = db;
		}

		/// <summary>
		/// CodBlocat is left unset here; only GetById fills it, at the cost of up to two extra
		/// queries.
		/// </summary>
		public IQueryable<BugetDTO> Query()
		{
			return arp.CommonNomenclatorBugetes.AsNoTracking()
				.OrderBy(e => e.Cod)
				.Select(e => new BugetDTO
				{
					Id = e.Id,
					Cod = e.Cod,
					Denumire = e.Denumire,
					DenumireContExecutie = e.DenumireContExecutie,
					AnexaVenituri = e.AnexaVenituri,
					AnexaCheltuieli = e.AnexaCheltuieli,
				});
		}

		public async Task<BugetDTO?> GetById(int id)
		{
			var item = await arp.CommonNomenclatorBugetes.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
			if (item == null)
				return null;
			var dto = new BugetDTO(item);
			// IsUsed receives the stored code, which it trims itself.
			dto.CodBlocat = await IsUsed(item.Id, item.Cod);
			return dto;
		}

		public async Task<ResponseDetailDTO> Add(BugetDTO dto)
		{
			var validation = Validate(dto);
			if (validation != null)
				return validation;

			var item = new CommonNomenclatorBugete();
			Map(dto, item);
			arp.CommonNomenclatorBugetes.Add(item);
			var response = await ContabilitateDb.SaveAsync(arp.Instance, "Buget added successfully");
			// The new Id is copied into the response only when the save reports no error.
			if (!response.Err)
				response.Id = item.Id;
			return response;
		}

		public async Task<ResponseDetailDTO> Edit(int id, BugetDTO dto)
		{
			var validation = Validate(dto);
			if (validation != null)
				return validation;

			var item = await arp.CommonNomenclatorBugetes.FindAsync(id);
			if (item == null)
				return new ResponseDetailDTO("Buget not found", true);

			// Both sides are trimmed and a null code counts as empty, so "05 " against "05" is
			// unchanged; the && means IsUsed runs only when the code really differs.
			if ((dto.Cod?.Trim() ?? "") != item.Cod.Trim() && await IsUsed(item.Id, item.Cod))
				return ContabilitateRules.Fail("The cod of a budget that is in use cannot be changed", "Contabilitate.BugetCodInUse");

			Map(dto, item);
			return await ContabilitateDb.SaveAsync(arp.Instance, "Buget updated successfully", id);
		}

		/// <summary>
		/// Bugetul e folosit dacă are surse de finanțare asociate sau codul e prezent în rândurile
		/// șabloanelor de buget (<c>common_sabloane_buget_randuri</c>).
		/// </summary>
		private async Task<bool> IsUsed(int id, string cod)
		{
			// The JSON query below runs only when no funding source points at this id.
			if (await arp.CommonNomenclatorSurseFinantares.AnyAsync(s => s.CommonNomenclatorBugeteId == id))
				return true;

			var codTrim = cod.Trim();
			// The interpolated code becomes a query parameter; jsonb containment matches a row
			// whose denumiri array holds an object with "buget" equal to the code, e.g.
			// [{"buget":"05","x":1}] for "05". The column is aliased Value for SqlQuery<bool>.
			return await arp.Instance.Database.SqlQuery<bool>(
				$"SELECT EXISTS (SELECT 1 FROM common_sabloane_buget_randuri WHERE denumiri @> jsonb_build_array(jsonb_build_object('buget', {codTrim}::text))) AS \"Value\"").SingleAsync();
		}

		private static ResponseDetailDTO? Validate(BugetDTO dto)
		{
			// Add and Edit treat a null result as passing and return any non-null one unchanged.
			return ContabilitateRules.First(
				ContabilitateRules.Matches(dto.Cod, ContabilitateRules.TwoDigits, "cod", required: true),
				ContabilitateRules.Length(dto.Denumire, 200, "denumire", required: true),
				ContabilitateRules.Length(dto.DenumireContExecutie, 300, "denumireContExecutie"),
				ContabilitateRules.Length(dto.AnexaVenituri, 50, "anexaVenituri"),
				ContabilitateRules.Length(dto.AnexaCheltuieli, 50, "anexaCheltuieli"));
		}

		private static void Map(BugetDTO dto, CommonNomenclatorBugete item)
		{
			// Required fields become empty strings instead of null, while optional ones go through
			// NullIfEmpty.
			item.Cod = dto.Cod?.Trim() ?? "";
			item.Denumire = dto.Denumire?.Trim() ?? "";
			item.DenumireContExecutie = ContabilitateDb.NullIfEmpty(dto.DenumireContExecutie);
			item.AnexaVenituri = ContabilitateDb.NullIfEmpty(dto.AnexaVenituri);
			item.AnexaCheltuieli = ContabilitateDb.NullIfEmpty(dto.AnexaCheltuieli);
		}
	}
}
