using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Interfaces;

namespace MelviLin.Services
{
	/// <summary>
	/// Copies legacy per-unit data into <c>auth.unitDetails</c>,
	/// <c>auth.unitLogos</c>, <c>auth.apiCredentials</c> and
	/// <c>auth.unitLocalities</c>.
	///
	/// The legacy columns (<c>auth.unitConfigurations.LogoBase64</c>,
	/// <c>auth.unitExtraOptions.DefaultAddClientAsCompany</c>, the Netopia
	/// columns and <c>auth.apiKeys</c>) are never modified or dropped, so
	/// old code paths keep working. Every copy is skip-if-exists, so
	/// re-running is idempotent.
	/// </summary>
	public class UnitDetailsMigrationService : IUnitDetailsMigrationService
	{
		private readonly IAuthApplicationDbContext _db;
		private readonly IUnitCredentialsService _credentials;

		/// <summary>
		/// The credential types that still carried config in the legacy
		/// per-unit columns before the <c>auth.apiCredentials</c> cutover.
		/// </summary>
		private static readonly string[] LegacySecretTypes = { "SendGrid", "OptiVoice", "Netopia", "Captcha", "OpenAI", "AzureOcr" };

		public UnitDetailsMigrationService(IAuthApplicationDbContext db, IUnitCredentialsService credentials)
		{
			_db = db;
			_credentials = credentials;
		}

		/// <summary>
		/// Runs every copy step in one transaction (zero/one/many units all
		/// behave identically). Safe to re-run: steps copy only what is
		/// missing.
		/// </summary>
		public async Task<UnitDetailsMigrationResultDTO> MigrateLegacyAsync(UserDTO currentUser)
		{
			var result = new UnitDetailsMigrationResultDTO();
			// A caller who is not a super admin gets a result with zero counts and one warning
			// rather than an exception.
			if (!currentUser.IsSuperAdmin)
			{
				result.Warnings.Add("Only a super admin can run this.");
				return result;
			}

			var missingTypes = new List<string>();
			foreach (string type in LegacySecretTypes)
			{
				// Every required type is checked before any write, so a missing type ends the run
				// with a warning and no changes.
				if (!await _db.AuthApiTypes.AnyAsync(t => t.Name.ToLower() == type.ToLower()))
				{
					missingTypes.Add(type);
				}
			}
			if (missingTypes.Count > 0)
			{
				result.Warnings.Add($"Missing auth.apiTypes rows: {string.Join(", ", missingTypes)}. Apply the Liquibase changelog first.");
				return result;
			}

			// No step commits on its own; if any step throws, the transaction is disposed without
			// commit and nothing from this run is kept.
			await using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction = await _db.Instance.Database.BeginTransactionAsync();
			await CopyDetailsAsync(currentUser, result);
			await CopyLogosAsync(currentUser, result);
			await CopySecretsAsync(result);
			await CopyApiKeysAsync(result);
			await CopyLocalitiesAsync(currentUser, result);
			// One SaveChangesAsync writes everything staged by all five steps together, inside the
			// transaction.
			await _db.Instance.SaveChangesAsync();
			await transaction.CommitAsync();
			return result;
		}

		/// <summary>
		/// Builds <c>auth.unitDetails</c> from
		/// <c>auth.unitConfigurations.DevExtremeTheme</c> and
		/// <c>auth.unitExtraOptions.DefaultAddClientAsCompany</c> for every
		/// unit that has no details row yet. Any pre-existing details row
		/// is always left untouched.
		/// </summary>
		private async Task CopyDetailsAsync(UserDTO currentUser, UnitDetailsMigrationResultDTO result)
		{
			// A unit with neither a configuration nor an extra-options row gets no details row at
			// all.
			List<AuthUnit> units = await _db.AuthUnits
				.Include(u => u.AuthUnitConfiguration)
				.Include(u => u.AuthUnitExtraOption)
				.Where(u => u.AuthUnitDetail == null && (u.AuthUnitConfiguration != null || u.AuthUnitExtraOption != null))
				.ToListAsync();
			foreach (AuthUnit unit in units)
			{
				_db.AuthUnitDetails.Add(new AuthUnitDetail
				{
					UnitId = unit.Id,
					DevExtremeTheme = unit.AuthUnitConfiguration?.DevExtremeTheme,
					DefaultAddClientAsCompany = unit.AuthUnitExtraOption?.DefaultAddClientAsCompany ?? false,
					FileStorageProvider = "Local",
					CreatedAt = DateTime.Now,
					CreatedByUserId = currentUser.Id
				});
				result.UnitDetailsCreated++;
			}
		}

		/// <summary>
		/// Raw SQL row: a (unit, base64 logo) pair read from the legacy
		/// <c>auth.unitConfigurations.LogoBase64</c> column.
		/// </summary>
		private sealed class LegacyLogoRow
		{
			public int UnitId { get; set; }
			public string LogoBase64 { get; set; }
		}

		/// <summary>
		/// Builds the default <c>auth.unitLogos</c> row from
		/// <c>auth.unitConfigurations.LogoBase64</c> for every unit that has
		/// no default logo yet. Uses raw SQL because the column is not part
		/// of the entity model; does nothing when the column does not exist.
		/// </summary>
		private async Task CopyLogosAsync(UserDTO currentUser, UnitDetailsMigrationResultDTO result)
		{
			int legacyColumnCount = await _db.Instance.Database
				.SqlQueryRaw<int>("SELECT COUNT(*)::int AS \"Value\" FROM information_schema.columns WHERE table_name = 'auth.unitConfigurations' AND column_name = 'LogoBase64'")
				.SingleAsync();
			// When the legacy column is absent, logos are skipped silently and no warning is
			// added.
			if (legacyColumnCount <= 0)
			{
				return;
			}
			List<LegacyLogoRow> rows = await _db.Instance.Database
				.SqlQueryRaw<LegacyLogoRow>("SELECT \"UnitId\", \"LogoBase64\" FROM \"auth.unitConfigurations\" WHERE \"LogoBase64\" IS NOT NULL AND \"LogoBase64\" <> ''")
				.ToListAsync();
			List<int> unitsWithLogo = await _db.AuthUnitLogos
				.Where(l => l.Variant == "Default")
				.Select(l => l.UnitId)
				.ToListAsync();
			var unitIdsWithLogo = unitsWithLogo.ToHashSet();
			// Units that already have a Default logo are left untouched, so re-running copies
			// nothing twice.
			foreach (LegacyLogoRow row in rows.Where(r => !unitIdsWithLogo.Contains(r.UnitId)))
			{
				(byte[] bytes, string contentType) = DecodeLogo(row.LogoBase64);
				if (bytes is null)
				{
					result.Warnings.Add($"Unit {row.UnitId}: LogoBase64 could not be decoded; skipped.");
					continue;
				}
				_db.AuthUnitLogos.Add(new AuthUnitLogo
				{
					UnitId = row.UnitId,
					Variant = "Default",
					Content = bytes,
					ContentType = contentType,
					FileName = "legacy-logo",
					UpdatedAt = DateTime.Now,
					UpdatedByUserId = currentUser.Id
				});
				result.LogosCopied++;
			}
		}

		/// <summary>
		/// Stages one <c>auth.apiCredentials</c> row per (unit, legacy type)
		/// for every legacy secret type whose current value still comes from
		/// the native per-unit columns.
		/// Staged rows are written by the caller's surrounding
		/// <c>SaveChangesAsync</c>; the legacy columns are left untouched.
		/// </summary>
		private async Task CopySecretsAsync(UnitDetailsMigrationResultDTO result)
		{
			// Every unit with a configuration row is probed for all six legacy types, one GetAsync
			// call per pair.
			List<int> unitIds = await _db.AuthUnitConfigurations.Select(c => c.UnitId).ToListAsync();
			foreach (int unitId in unitIds)
			{
				foreach (string type in LegacySecretTypes)
				{
					UnitCredential credential = await _credentials.GetAsync(unitId, type);
					// Credentials already held outside the legacy columns, or absent, are not
					// copied, which keeps re-runs from creating duplicates.
					if (credential is null || !credential.FromLegacyColumns)
					{
						continue;
					}
					await _credentials.StageUpsertAsync(unitId, type, c =>
					{
						c.IsEnabled = credential.IsEnabled;
						c.ApiKey = credential.ApiKey;
						c.ClientId = credential.ClientId;
						c.Urlapi = credential.Url;
						c.JsonSettings = credential.JsonSettings;
					});
					result.CredentialsCreated++;
				}
			}
		}

		/// <summary>
		/// Copies each legacy <c>auth.apiKeys</c> row into a module-less
		/// <c>auth.apiCredentials</c> row unless that unit already has such
		/// a credential with a non-empty ApiKey.
		/// </summary>
		private async Task CopyApiKeysAsync(UnitDetailsMigrationResultDTO result)
		{
			List<AuthApiKey> keys = await _db.AuthApiKeys.Include(k => k.ApiType)
				.Where(k => k.UnitId != null && k.ApiTypeId != null)
				.ToListAsync();
			// Blank keys and keys whose type row is missing are ignored without a warning.
			foreach (AuthApiKey key in keys.Where(k => !string.IsNullOrWhiteSpace(k.Key) && k.ApiType != null))
			{
				// The change tracker's Local view is searched first because FirstOrDefaultAsync
				// queries only the database and cannot see rows staged by CopySecretsAsync earlier
				// in this run, which are not saved yet.
				AuthApiCredential exists = _db.AuthApiCredentials.Local.FirstOrDefault(c => c.UnitId == key.UnitId && c.ApiTypeId == key.ApiTypeId && c.BaseModuleId == null)
					?? await _db.AuthApiCredentials.FirstOrDefaultAsync(c => c.UnitId == key.UnitId && c.ApiTypeId == key.ApiTypeId && c.BaseModuleId == null);
				// An existing credential with an empty ApiKey is filled in rather than skipped.
				if (exists is not null && !string.IsNullOrWhiteSpace(exists.ApiKey))
				{
					continue;
				}
				// UnitId is non-null here because the query above excludes null UnitId.
				await _credentials.StageUpsertAsync(key.UnitId!.Value, key.ApiType.Name, c => c.ApiKey = key.Key);
				result.ApiKeysCopied++;
			}
		}

		/// <summary>
		/// Copies the flat <c>auth.admCounties</c> rows into
		/// <c>auth.unitLocalities</c>, one non-main locality per (UnitId,
		/// CountyCode, SettlementCode). Skip-if-exists on that key makes it
		/// idempotent; any unit that gained localities without a main one
		/// is reported as a warning.
		/// </summary>
		private async Task CopyLocalitiesAsync(UserDTO currentUser, UnitDetailsMigrationResultDTO result)
		{
			List<AuthAdministrativeCounty> counties = await _db.AuthAdministrativeCounties
				.AsNoTracking()
				.Where(a => a.UnitId != null && a.CountyCode != null && a.SettlementCode != null)
				.ToListAsync();
			// Existing keys are loaded once into memory so each county row is checked without a
			// query.
			HashSet<(int UnitId, int CountyCode, int SettlementCode)> existing = (await _db.AuthUnitLocalities
				.Select(l => new { l.UnitId, l.CountyCode, l.SettlementCode })
				.ToListAsync())
				.Select(l => (l.UnitId, l.CountyCode, l.SettlementCode))
				.ToHashSet();
			HashSet<int> touchedUnits = new();
			foreach (AuthAdministrativeCounty county in counties)
			{
				(int UnitId, int CountyCode, int SettlementCode) key = (county.UnitId!.Value, county.CountyCode!.Value, county.SettlementCode!.Value);
				// Add returns false both for keys already in auth.unitLocalities and for a repeat
				// of a key earlier in this batch, so duplicate legacy county rows yield a single
				// locality.
				if (!existing.Add(key))
				{
					continue;
				}
				touchedUnits.Add(key.UnitId);
				_db.AuthUnitLocalities.Add(new AuthUnitLocality
				{
					UnitId = key.UnitId,
					CountyCode = key.CountyCode,
					County = county.County,
					SettlementCode = key.SettlementCode,
					Settlement = county.Settlement,
					IsMain = false,
					CreatedAt = DateTime.Now,
					CreatedByUserId = currentUser.Id
				});
				result.LocalitiesCopied++;
			}
			if (touchedUnits.Count > 0)
			{
				// This queries the database, so only main localities that already existed count;
				// every row added above has IsMain = false and is not yet saved.
				List<int> unitsWithMain = await _db.AuthUnitLocalities
					.Where(l => l.IsMain && touchedUnits.Contains(l.UnitId))
					.Select(l => l.UnitId)
					.ToListAsync();
				// Sorted so the warning lists unit ids in a stable order.
				List<int> withoutMain = touchedUnits.Except(unitsWithMain).OrderBy(id => id).ToList();
				if (withoutMain.Count > 0)
				{
					result.Warnings.Add($"Units with localities but no main locality (reședință) set: {string.Join(", ", withoutMain)}.");
				}
			}
		}

		/// <summary>
		/// Decodes a legacy logo value (a base64 string, optionally a
		/// data URL) and detects PNG / JPEG / SVG from its leading bytes.
		/// Returns (null, "") when the value is not valid base64 or not
		/// a recognized image format.
		/// </summary>
		private static (byte[] Bytes, string ContentType) DecodeLogo(string value)
		{
			string raw = value.Trim();
			int comma = raw.IndexOf(',');
			// The prefix is stripped only for a data URL with a comma after its first character,
			// e.g. "data:image/png;base64,AAAA" becomes "AAAA"; a plain base64 string is used as
			// is.
			if (raw.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma > 0)
			{
				raw = raw[(comma + 1)..];
			}
			byte[] bytes;
			try
			{
				bytes = Convert.FromBase64String(raw);
			}
			catch (FormatException)
			{
				return (null, "");
			}
			// Only the first two signature bytes are compared: 0x89 0x50 for PNG, 0xFF 0xD8 for
			// JPEG.
			if (bytes.Length >= 4 && bytes[0] == 0x89 && bytes[1] == 0x50)
			{
				return (bytes, "image/png");
			}
			if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8)
			{
				return (bytes, "image/jpeg");
			}
			// Only the first 1024 bytes are decoded to look for the svg tag; a 5000-byte SVG is
			// detected from its first 1024 bytes.
			string head = Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 1024));
			if (head.Contains("<svg", StringComparison.OrdinalIgnoreCase))
			{
				return (bytes, "image/svg+xml");
			}
			// Valid base64 that is not PNG, JPEG or SVG is treated like undecodable input, and the
			// caller skips it with a warning.
			return (null, "");
		}
	}
}
