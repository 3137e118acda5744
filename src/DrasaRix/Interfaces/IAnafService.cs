/*
 * Declares company lookups by CUI string that return AnafCompanyDTO, either for one CUI or as a
 * read-only list for a sequence of CUIs, each cancellable through an optional token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DrasaRixDB.Models.User.DTOs;

namespace DrasaRix.Interfaces
{
    public interface IAnafService
    {
        Task<AnafCompanyDTO> GetCompanyByCuiAsync(string cui, CancellationToken cancellationToken = default);
        Task<IReadOnlyList<AnafCompanyDTO>> GetCompaniesByCuiAsync(IEnumerable<string> cuis, CancellationToken cancellationToken = default);
    }
}
