/*
 * Reads, creates, edits and deletes paper records, and links papers to people through a separate
 * person-paper table. Queries go through the AuthPapers and AuthPersonPapers sets of the injected
 * context. Each write commits at once through the context's Instance.SaveChangesAsync. Reads
 * return PaperDTO objects built from entities, and writes return a ResponseDetailDTO holding a
 * message, an error flag, optional properties and an id. DeletePaper checks the link table first,
 * so a paper must be unlinked from every person before it can be removed.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using QRCoder;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading.Tasks;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Interfaces;
using MelviLin.Models;

namespace MelviLin.Services
{
    public class PaperService:IPaperService
    {
        /// <summary>
        /// Context passed to the constructor; every method reads and writes through its sets and
        /// commits through its Instance.
        /// </summary>
        private readonly IAuthApplicationDbContext _db;

        public PaperService(IAuthApplicationDbContext db)
        {
            _db = db;
        }
        public async Task<IEnumerable<PaperDTO>> GetAllPapers(UserDTO currentUser, int? unitId)
        { 
            // With no unit given, the caller's own unit is used. For example, a null unitId and a
            // currentUser.UnitId of 7 lists the papers of unit 7.
            if (!unitId.HasValue)
            {
               unitId = currentUser.UnitId;
            }


            // Include loads each paper's AuthPeople in the same query.
            var papers = await _db.AuthPapers.Where(x=>x.UnitId ==unitId ).
                Include(p => p.AuthPeople).ToListAsync();
            
            var paperList = papers.Select(paper => {

                return new PaperDTO(paper);
            });
            // ToList runs the lazy Select once here, so the DTOs are built before returning.
            return paperList.ToList();
        }

        public async Task<IEnumerable<PaperDTO>> GetPapersForPerson(UserDTO curentUser, int? unitId,PersonDTO person)
        {
            // Reads the person's link rows, then fetches each paper with its own query, so three
            // links cost three further queries. Only person.Id filters the result.
            List<AuthPersonPaper> papersRels =await _db.AuthPersonPapers.Where(p=>p.PersonId == person.Id).ToListAsync();
            List<PaperDTO> papersDTO= new List<PaperDTO>();
            foreach (AuthPersonPaper item in papersRels) 
            {
                // Papers in this list are loaded without their AuthPeople.
                PaperDTO i =new(await _db.AuthPapers.Where(p=>p.Id == item.PaperId).FirstOrDefaultAsync());
                papersDTO.Add(i);
            }

            return papersDTO;
        }

        public async Task<PaperDTO?> GetPaperById(int id, UserDTO curentUser)
        {
            var paper = await _db.AuthPapers.Where(p=>p.Id == id)
                .Include(p => p.AuthPeople).FirstOrDefaultAsync();
           // Returns null rather than throwing when no paper has the id.
           return paper==null?null:new(paper);
        }

        public async Task<ResponseDetailDTO> AddPaper(PaperDTO paperDto,int unitId )
        {
            // Text fields missing from the DTO are stored as empty strings, not null.
            AuthPaper paper = new AuthPaper()
            {
                UnitId = unitId,
                Number = paperDto.Number ?? string.Empty,
                Series = paperDto.Series ?? string.Empty,
                IssuedBy = paperDto.IssuedBy ?? string.Empty,
            };
            // Optional fields are copied only when supplied; otherwise they keep the entity's
            // defaults.
            if (paperDto.IssuedAt != null) paper.IssuedAt = paperDto.IssuedAt;
            if (paperDto.ExpiresAt != null) paper.ExpiresAt = paperDto.ExpiresAt; 
            if (paperDto.TypeId != null) paper.TypeId = paperDto.TypeId;
            if (paperDto.FileId != null) paper.FileId = paperDto.FileId;
            if (paperDto.UploadEntityId != null) paper.UploadEntityId = paperDto.UploadEntityId;

            _db.AuthPapers.Add(paper);
            // After the save, paper.Id holds the key assigned by the database, which becomes the
            // response id.
            await _db.Instance.SaveChangesAsync();
            Dictionary<string, string>? props = new Dictionary<string, string>();
            return new ResponseDetailDTO("Paper added successfully", false, props, paper.Id);
        }

        public async Task<ResponseDetailDTO> EditPaper(int id, PaperDTO paperDto)
        {
            var existingPaper = await _db.AuthPapers
                .Include(p => p.AuthPeople)
                .FirstOrDefaultAsync(p => p.Id == id);
            // A missing paper yields an error response with id 0 instead of an exception.
            if (existingPaper == null)
                return new ResponseDetailDTO("Paper not found", true, null,0);

            try
            {
                existingPaper.Number = paperDto.Number ?? string.Empty;
                existingPaper.Series = paperDto.Series ?? string.Empty;
                existingPaper.IssuedBy = paperDto.IssuedBy ?? string.Empty;
                // A null optional field leaves the stored value unchanged, so these fields cannot
                // be cleared here. Number, Series and IssuedBy are always overwritten.
                if (paperDto.IssuedAt != null) existingPaper.IssuedAt = paperDto.IssuedAt;
                if (paperDto.ExpiresAt != null) existingPaper.ExpiresAt = paperDto.ExpiresAt;
                if (paperDto.TypeId != null) existingPaper.TypeId = paperDto.TypeId;
                if (paperDto.FileId != null) existingPaper.FileId = paperDto.FileId;
                if (paperDto.UploadEntityId != null) existingPaper.UploadEntityId = paperDto.UploadEntityId;           
             
                // Marks the whole entity modified, so every column is written on save.
                _db.Instance.Entry(existingPaper).State = EntityState.Modified;
                await _db.Instance.SaveChangesAsync();
                Dictionary<string, string>? props = new Dictionary<string, string>();
                return new ResponseDetailDTO("Paper updated successfully", false, props, existingPaper.Id);
            }
            catch (Exception ex)
            {
                // Any failure while updating or saving becomes an error response that carries the
                // exception message.
                return new ResponseDetailDTO($"Error updating paper: {ex.Message}", true, null, 0);
            }
        }

        public async Task<ResponseDetailDTO> DeletePaper(int id)
        {   
            //daca exista un asociat cu paper nu il stergi
            AuthPersonPaper? link = await _db.AuthPersonPapers.Where(x=>x.PaperId == id).FirstOrDefaultAsync();
            // Refuses deletion while any person still links to the paper; no paper row is touched
            // then.
            if(link != null) return new ResponseDetailDTO($"At least one person has paper", true, null, 0);  

            var paperToRemove = await _db.AuthPapers.Where(p => p.Id == id).FirstOrDefaultAsync();
            if (paperToRemove == null)
                return new ResponseDetailDTO("Paper not found", true, null, 0);

            _db.AuthPapers.Remove(paperToRemove);
            await _db.Instance.SaveChangesAsync();
            // A successful delete reports id 0, since the row no longer exists.
            return new ResponseDetailDTO("Paper deleted successfully", false, null, 0);
        }

        public async Task<ResponseDetailDTO> AddPersonPaper(int personId, int paperId, int unitId)
        {
            // The link takes its unit from the caller, not from the paper or the person.
            AuthPersonPaper personPaper = new AuthPersonPaper()
            {
                UnitId = unitId,
                PaperId = paperId,
                PersonId = personId,
            };

            _db.AuthPersonPapers.Add(personPaper);
            await _db.Instance.SaveChangesAsync();
            Dictionary<string, string>? props = new Dictionary<string, string>();
            // Returns the id the save assigned to the new link row.
            return new ResponseDetailDTO("PersonPaper added successfully", false, props, personPaper.Id);
        }
    }
}
