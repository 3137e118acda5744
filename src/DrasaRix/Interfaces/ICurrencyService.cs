/*
 * Declares a single asynchronous call that lists all currencies as CurrencyDTO records.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DrasaRixDB.Models.User.DTOs;

namespace DrasaRix.Interfaces
{
    public interface ICurrencyService
    {
        Task<IEnumerable<CurrencyDTO>> GetAllCurrencies();
    }
}
