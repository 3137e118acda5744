/*
 * Adds and removes company location records through the injected database context, returning a
 * ResponseDetailDTO whose flag is false on success and true on failure.
 */
using DrasaRix.Interfaces;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Models;

namespace DrasaRix.Services
{
    public class CompanyAddressService : ICompanyAddress
    {
        private readonly IAuthApplicationDbContext _db;

        public CompanyAddressService(IAuthApplicationDbContext db) { 
            _db = db;
        }
        public async Task<ResponseDetailDTO> AddCompanyAddress(CompanyLocationDTO companyLocationDTO, UserDTO currentUser)
        {

            // Built before the try block, so an exception while mapping the DTO reaches the caller
            // instead of a failure response.
            var companyAddress = new AuthCompanyLocation(companyLocationDTO);

            try
            {

                _db.Instance.Add(companyAddress);
                _db.Instance.SaveChanges();

                return new ResponseDetailDTO("Company address added successfully", false);

            }
            catch (Exception)
            {
                // Any exception from Add or SaveChanges lands here and only this fixed message is
                // returned.
                return new ResponseDetailDTO("Failed to add company address", true);
            }

        }

        public async Task<ResponseDetailDTO> DeleteCompanyAddress(int id, UserDTO currentUser)
        {
            // Null when no location has this Id, which leads to the not-found response below.
            var getCompanyAddress = _db.AuthCompanyLocations.FirstOrDefault(x => x.Id == id);
            
            if (getCompanyAddress != null) {
                

                _db.Instance.Remove(getCompanyAddress);
                _db.Instance.SaveChanges();

                return new ResponseDetailDTO("Company address deleted successfully", false);
            }


            return new ResponseDetailDTO("Company address not found", true);

        }
    }
}
