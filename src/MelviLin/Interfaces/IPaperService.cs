/*
 * Declares paper management and linking a paper to a person. Reads accept a nullable unit id,
 * whereas AddPaper and AddPersonPaper need one. Edit and delete go by paper id alone.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using DrasaRixDB.Models.User;
using MelviLin.Models;

namespace MelviLin.Interfaces
{
    public interface IPaperService
    {
        Task<IEnumerable<PaperDTO>> GetAllPapers(UserDTO currentUser, int? unitId);

        Task<IEnumerable<PaperDTO>> GetPapersForPerson(UserDTO currentUser, int? unitId, PersonDTO person);

        Task<PaperDTO> GetPaperById(int id, UserDTO currentUser);

        Task<ResponseDetailDTO> AddPaper(PaperDTO paperDto, int unitId);

        Task<ResponseDetailDTO> EditPaper(int id, PaperDTO paperDto);

        Task<ResponseDetailDTO> DeletePaper(int id);

        Task<ResponseDetailDTO> AddPersonPaper(int personId, int paperId, int unitId);
    }
}
