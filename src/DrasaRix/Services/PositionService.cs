/*
 * Manages positions, each owned by a unit, and the rows that assign positions to users within a
 * unit. Reads map entities to PositionDTO. Writes save through the context at once and report
 * success or failure in a ResponseDetailDTO, and a missing row is answered with an error response
 * rather than an exception. Deleting a position also deletes its user assignments, and the
 * user-assignment methods take the unit from the user record.
 */
using Microsoft.EntityFrameworkCore;
using DrasaRix.Interfaces;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Models;

namespace DrasaRix.Services;

public class PositionService : IPositionService
{
    private readonly IAuthApplicationDbContext _db;

    public PositionService(IAuthApplicationDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Filters only by the unitId argument; currentUser plays no part in the query.
    /// </summary>
    public async Task<IEnumerable<PositionDTO>> GetAllPositions(UserDTO currentUser, int unitId)
    {
        var positions = await _db.AuthPositions.Where(p => p.UnitId == unitId).ToListAsync();
        return positions.Select(position => new PositionDTO(position)).ToList();
    }

    public async Task<PositionDTO> GetPositionById(int id)
    {
        var position = await _db.AuthPositions.FindAsync(id);
        return position == null ? null : new PositionDTO(position);
    }

    public async Task<ResponseDetailDTO> AddPosition(UserDTO currentUser, PositionDTO positionDto, int unitId)
    {
        // Only a super admin may pick the unit, and anyone else gets their own. A user with no
        // unit gets 0: IsSuperAdmin false with UnitId null gives 0.
        int resolvedUnitId = currentUser.IsSuperAdmin ? unitId : currentUser.UnitId.GetValueOrDefault();
        var position = new AuthPosition
        {
            UnitId = resolvedUnitId,
            Position = positionDto.Position
        };

        try
        {
            _db.AuthPositions.Add(position);
            await _db.Instance.SaveChangesAsync();

            return new ResponseDetailDTO("Position added successfully", false, null, position.Id);
        }
        catch (Exception)
        {
            return new ResponseDetailDTO("Failed to add position", true);
        }
    }

    public async Task<ResponseDetailDTO> AddPositions(List<PositionDTO> positionDto)
    {
        // Each position is saved on its own. If the third of five fails, the first two stay saved
        // and the call returns an error without trying the rest.
        foreach (var dto in positionDto)
        {
            var position = new AuthPosition
            {
                UnitId = dto.UnitId,
                Position = dto.Position
            };

            try
            {
                _db.AuthPositions.Add(position);
                await _db.Instance.SaveChangesAsync();
            }
            catch (Exception)
            {
                return new ResponseDetailDTO("Failed to add position", true);
            }
        }

        return new ResponseDetailDTO("Positions added successfully");
    }

    public async Task<ResponseDetailDTO> EditPosition(int id, PositionDTO positionDto)
    {
        var position = await _db.AuthPositions.FindAsync(id);
        if (position == null)
        {
            return new ResponseDetailDTO("Position not found", true);
        }

        // Both fields are taken from the DTO as given, including the unit, with no check of the
        // caller's unit.
        position.UnitId = positionDto.UnitId;
        position.Position = positionDto.Position;

        await _db.Instance.SaveChangesAsync();

        return new ResponseDetailDTO("Position updated successfully");
    }

    public async Task<ResponseDetailDTO> DeletePosition(int id)
    {
        var position = await _db.AuthPositions.FindAsync(id);
        if (position == null)
        {
            return new ResponseDetailDTO("Position not found", true);
        }

        // Assignments that point at the position are removed in the same save as the position, so
        // none is left referring to a deleted row.
        var userPositions = await _db.AuthUserPositions
            .Where(up => up.PositionId == id)
            .ToListAsync();

        if (userPositions.Any())
        {
            _db.AuthUserPositions.RemoveRange(userPositions);
        }

        _db.AuthPositions.Remove(position);
        await _db.Instance.SaveChangesAsync();

        return new ResponseDetailDTO("Position deleted successfully");
    }

    public async Task<IEnumerable<PositionDTO>> GetPositionsNotForUser(UserDTO currentUser, int userId)
    {
        var unitId = currentUser.UnitId;

        // The result is the positions of the caller's unit minus those the user already holds in
        // that unit. If the unit has positions 1, 2 and 3 and the user holds 2 there, the method
        // returns 1 and 3.
        var userPositionIds = await _db.AuthUserPositions
            .Where(up => up.UserId == userId && up.UnitId == unitId)
            .Select(up => up.PositionId)
            .ToListAsync();

        var positions = await _db.AuthPositions
            .Where(p => p.UnitId == unitId && !userPositionIds.Contains(p.Id))
            .ToListAsync();

        return positions.Select(position => new PositionDTO(position)).ToList();
    }

    public async Task<ResponseDetailDTO> AddPositionsToUser(int userId, List<int> positionIds)
    {
        try
        {
            var user = await _db.AuthUsers.FirstOrDefaultAsync(u => u.Id == userId);
            if (user == null)
            {
                return new ResponseDetailDTO("User not found", true);
            }

            // PositionId is nullable, so null is read as 0 for the comparison. The ids found here
            // are skipped below, so an existing assignment is not added twice.
            var existingPositionIds = await _db.AuthUserPositions
                .Where(up => up.UserId == userId && positionIds.Contains(up.PositionId ?? 0))
                .Select(up => up.PositionId)
                .ToListAsync();

            // New rows take their unit from the user record, not from the positions. With input 4
            // and 5 and an existing 5, only 4 is added.
            var userPositions = positionIds
                .Where(id => !existingPositionIds.Contains(id))
                .Select(id => new AuthUserPosition
                {
                    UserId = userId,
                    PositionId = id,
                    UnitId = user.UnitId
                });

            _db.AuthUserPositions.AddRange(userPositions);
            await _db.Instance.SaveChangesAsync();

            return new ResponseDetailDTO("Positions added successfully");
        }
        catch (Exception)
        {
            return new ResponseDetailDTO("Failed to add positions", true);
        }
    }

    public async Task<ResponseDetailDTO> DeleteUserPositions(List<int> positionIds, int userId)
    {
        try
        {
            var user = await _db.AuthUsers.FirstOrDefaultAsync(u => u.Id == userId);
            if (user == null)
            {
                return new ResponseDetailDTO("User not found", true);
            }

            // Only assignments in the user's current unit are removed. An empty match is reported
            // as an error rather than as a successful no-op.
            var userPositions = await _db.AuthUserPositions
                .Where(up => up.UserId == userId && positionIds.Contains(up.PositionId ?? 0) && up.UnitId == user.UnitId)
                .ToListAsync();

            if (!userPositions.Any())
            {
                return new ResponseDetailDTO("Positions not found", true);
            }

            _db.AuthUserPositions.RemoveRange(userPositions);
            await _db.Instance.SaveChangesAsync();

            return new ResponseDetailDTO("Positions deleted successfully");
        }
        catch (Exception)
        {
            return new ResponseDetailDTO("Failed to delete positions", true);
        }
    }
}
