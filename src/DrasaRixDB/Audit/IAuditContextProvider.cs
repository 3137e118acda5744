/*
 * Gives callers the AuditSource of the current context through one property.
 */
namespace DrasaRixDB.Audit;

public interface IAuditContextProvider
{
    AuditSource Current { get; }
}
