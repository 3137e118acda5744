/*
 * Lists the active units a user may pick, sorted by company name. Super admins get every active
 * unit, and other users get only their own unit. The query runs in the database and is
 * materialized once.
 */
using MelviLin.Services;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrasaRix.Interfaces;
using DrasaRixDB.Models;
using DrasaRixDB.Models.User;
using DrasaRixDB.Models.ContextGeneral;
using Microsoft.Extensions.Options;
using MelviLin.Configurations;
using MelviLin.DTOs.Email.Models;
using Microsoft.Extensions.Logging;
using MelviLin.Interfaces.Email;

using MelviLin.Errors;
using MelviLin.Models;
using MelviLin.Results;

namespace DrasaRix.Services
{
    public partial class UnitService : IUnitService
    {
        public async Task<IEnumerable<UnitNameDTO>> GetUserUnitsAsync(UserDTO currentUser)
        {
            var query = _db.AuthUnits
                .Where(u => currentUser.IsSuperAdmin || u.Id == currentUser.UnitId)
                .Where(u => u.IsActive == true)
                .OrderBy(u => u.Company != null ? u.Company.Name : "")
                .Select(u => new UnitNameDTO(
                    u.Id,
                    u.CompanyId,
                    u.Company != null ? u.Company.Name : ""
                ));

            return await query.ToListAsync();
        }
    }
}
