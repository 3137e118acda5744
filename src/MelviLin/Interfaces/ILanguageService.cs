/*
 * Declares language reads and edits. Lookup by code takes no current user, unlike the other three
 * methods.
 */
using System.Collections.Generic;

using DrasaRixDB.Models.User;
using MelviLin.Models;

using System.Threading.Tasks;

namespace MelviLin.Interfaces
{
    public interface ILanguageService
    {
        Task<IEnumerable<LanguageDTO>> GetAllLanguagesAsync(UserDTO currentUser);

        Task<LanguageDTO> GetLanguageByIdAsync(int languageId, UserDTO currentUser);

        Task<ResponseDetailDTO> EditAsync(int id, LanguageDTO languageDTO, UserDTO currentUser);

        Task<LanguageDTO> GetLanguageByCodeAsync(string languageCode);
    }
}
