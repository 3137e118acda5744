/*
 * Exposes the EF Core DbContext behind the interface, for saving, reading the model and checking
 * the provider.
 */
using Microsoft.EntityFrameworkCore;

namespace DrasaRixDB.Models;

public interface IDbContext
{
    DbContext Instance { get; }
}
