using Microsoft.EntityFrameworkCore;
using Npgsql;
using MelviLin.Models;

namespace MelviLin.Services.Common;

public static class ContabilitateDb
{
    /// <summary>
    /// SaveChangesAsync wrapped with Postgres error mapping to user friendly messages.
    /// A failed save leaves the change tracker with the failed changes still in it,
    /// which would be saved again by the next operation on the same db context,
    /// so it is cleared.
    /// </summary>
    public static async Task<ResponseDetailDTO> SaveAsync(DbContext db, string okMessage, int id = 0)
    {
        try
        {
            await db.SaveChangesAsync();
            return new ResponseDetailDTO(okMessage, false, null, id);
        }
        catch (Exception e)
        {
            // Clearing detaches every tracked entity, including unchanged ones loaded earlier;
            // callers must reload before using this context again.
            db.ChangeTracker.Clear();
            return ToResponse(e);
        }
    }

    public static ResponseDetailDTO ToResponse(Exception ex)
    {
        // Postgres errors usually arrive wrapped, e.g. inside a DbUpdateException, so the inner
        // exception chain is searched.
        var ep = FindPostgresException(ex);
        if (ep == null)
            return new ResponseDetailDTO("Operation failed", true, errorCode: "Contabilitate.Failed");

        // SQLSTATE codes: 23505 unique violation, 23503 foreign key violation, P0001 raised by a
        // database function, 23514 check violation, 22001 string too long, 23502 not null
        // violation.
        return ep.SqlState switch
        {
            "23505" => new ResponseDetailDTO(
                "A record with the same unique values already exists", true, errorCode: "Contabilitate.Duplicate"),
            "23503" => new ResponseDetailDTO(
                "The record is referenced by other records or references a missing record", true,
                errorCode: "Contabilitate.InUse"),
            "P0001" => new ResponseDetailDTO(ep.MessageText, true, errorCode: "Contabilitate.RuleViolation"),
            "23514" => new ResponseDetailDTO(ep.MessageText, true,
                new Dictionary<string, string> { ["constraint"] = ep.ConstraintName ?? "" },
                errorCode: "Contabilitate.CheckViolation"),
            "22001" => new ResponseDetailDTO("A value is longer than allowed", true,
                errorCode: "Contabilitate.TooLong"),
            "23502" => new ResponseDetailDTO("A required value is missing", true,
                errorCode: "Contabilitate.Required"),
            _ => new ResponseDetailDTO("Operation failed", true, errorCode: "Contabilitate.Failed")
        };
    }

    /// <summary>Trims free text and turns blank strings into null.</summary>
    public static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static PostgresException? FindPostgresException(Exception? ex)
    {
        while (ex != null)
        {
            if (ex is PostgresException ep) return ep;
            ex = ex.InnerException;
        }

        return null;
    }
}

public record ContabilitateCaller(bool IsSuperAdmin, int UnitId);
