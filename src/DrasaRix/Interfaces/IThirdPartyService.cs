using DrasaRixDB.Models.User;
using DrasaRixDB.Models.User.DTOs;
using MelviLin.Models;

namespace DrasaRix.Interfaces
{
    /// <summary>
    /// Resolves an externally-supplied contact blob - email, cnp, cnpCui, phone - into either
    /// a matched ThirdParty (and its canonical Person) or to fresh materialised rows that the
    /// caller can embed inside a request.
    /// </summary>
    public interface IThirdPartyService
    {
        /// <summary>
        /// Returns the matched or newly built result together with a response describing the
        /// outcome. hasPermission may be left null; callers that pass it let the resolver check
        /// permission names.
        /// </summary>
        Task<(ThirdPartyResolveResult result, ResponseDetailDTO response)> Resolve(
            ThirdPartyResolveRequest request,
            UserDTO currentUser,
            int unitId,
            Func<string, bool> hasPermission = null);
    }
}
