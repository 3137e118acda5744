/*
 * Lists every currency in the auth store, ordered by native name, each wrapped in a CurrencyDTO.
 */
using Microsoft.EntityFrameworkCore;
using DrasaRix.Interfaces;
using DrasaRixDB.Models;
using DrasaRixDB.Models.User.DTOs;

namespace DrasaRix.Services
{
    public class CurrencyService: ICurrencyService
    {
        private readonly IAuthApplicationDbContext _db;
        public CurrencyService(IAuthApplicationDbContext db)
        {
            _db = db;
        }

        public async Task<IEnumerable<CurrencyDTO>> GetAllCurrencies()
        {
            // The ordering runs in the database query, and the DTO constructor runs in memory
            // after ToListAsync.
            return (await _db.AuthCurrencies.OrderBy(c => c.NativeName).ToListAsync()).Select(c => new CurrencyDTO(c));
        }
    }
}
