/*
 * Provides read and edit operations for language records held in the injected database context,
 * turning each entity into a LanguageDTO for callers. Lookups go by primary key, by code, or
 * return every row. Editing loads the tracked entity by key, copies the DTO's fields onto it and
 * saves, reporting the outcome as a ResponseDetailDTO message whose flag is true on failure.
 */
using Microsoft.EntityFrameworkCore;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Interfaces;
using MelviLin.Models;

namespace MelviLin.Services
{
    public class LanguageService : ILanguageService
    {
        #region Constructors

        private readonly IAuthApplicationDbContext _db;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="db"></param>
        public LanguageService(IAuthApplicationDbContext db)
        {
            _db = db;
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// Edits a language asynchronously
        /// </summary>
        /// <param name="id"></param>
        /// <param name="languageDTO"></param>
        /// <param name="currentUser"></param>
        /// <returns></returns>
        public async Task<ResponseDetailDTO> EditAsync(int id, LanguageDTO languageDTO, UserDTO currentUser)
        {
            // FindAsync returns an already tracked entity if the context holds one and only
            // queries the database otherwise; a missing id is reported before the try block, so
            // errors from this lookup are not caught here.
            var existingLanguage = await _db.AuthLanguages.FindAsync(id);
            if (existingLanguage == null)
            {
                return new ResponseDetailDTO("Language not found", true);
            }

            try
            {
                existingLanguage.NativeName = languageDTO.NativeName;
                existingLanguage.Active = languageDTO.Active;
                existingLanguage.Code = languageDTO.Code;
                existingLanguage.IsDefault = languageDTO.IsDefault;
                existingLanguage.FlagUrl = languageDTO.FlagUrl;
                existingLanguage.Isoname = languageDTO.Isoname;
                existingLanguage.Isocode = languageDTO.Isocode;
                existingLanguage.IsAccepted = languageDTO.IsAccepted;

                // Marking the entry Modified makes the save write every column of the row, not
                // only the properties whose values actually changed.
                _db.Instance.Entry(existingLanguage).State = EntityState.Modified;
                await _db.Instance.SaveChangesAsync();

                return new ResponseDetailDTO("Language edited successfully", false);
            }
            catch (Exception ex)
            {
                // Exceptions from saving are converted into an error response carrying the
                // exception message instead of propagating to the caller.
                return new ResponseDetailDTO($"Error occurred: {ex.Message}", true);
            }
        }
        /// <summary>
        /// Gets a language by its ID asynchronously
        /// </summary>
        /// <param name="languageId"></param>
        /// <param name="currentUser"></param>
        /// <returns></returns>
        public async Task<LanguageDTO> GetLanguageByIdAsync(int languageId, UserDTO currentUser)
        {
            var language = await _db.AuthLanguages.FindAsync(languageId);
            return new LanguageDTO(language);
        }
        /// <summary>
        /// Gets all languages asynchronously
        /// </summary>
        /// <param name="currentUser"></param>
        /// <returns></returns>
        public async Task<IEnumerable<LanguageDTO>> GetAllLanguagesAsync(UserDTO currentUser)
        {
            var languages = await _db.AuthLanguages.ToListAsync();
            // The list is loaded in full, but Select is lazy, so new DTOs are built again each
            // time the returned sequence is enumerated.
            return languages.Select(x => new LanguageDTO(x));
        }
        /// <summary>
        /// Gets a language by its code asynchronously
        /// </summary>
        /// <param name="languageCode"></param>
        /// <returns></returns>
        public async Task<LanguageDTO> GetLanguageByCodeAsync(string languageCode)
        {
            var language = await _db.AuthLanguages.FirstOrDefaultAsync(l => l.Code == languageCode);
            // Returns null when no row matches the code; if several rows share it, the first one
            // the database returns is used.
            return language == null ? null : new LanguageDTO(language);
        }

        #endregion
    }
}
