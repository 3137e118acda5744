/*
 * Keeps each user's permission names in memory for one minute, keyed by user id. HasPermission
 * only reads the cache, so LoadUserPermissions must run first, and InvalidateUserPermissions drops
 * the entry until the next load.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using DrasaRixDB.Models;

namespace MelviLin.Services.Cache;

public class PermissionsCacheService
{
    private readonly IMemoryCache _cache;
    private const string CacheKeyPrefix = "user_permissions_";
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(1);

    public PermissionsCacheService(IMemoryCache cache)
    {
        _cache = cache;
    }

    public bool HasPermission(int userId, string permission)
    {
        var userPermissions = GetUserPermissions(userId);
        // A user whose entry was never loaded or has expired gets false, with no database read.
        return userPermissions?.Contains(permission) ?? false;
    }

    private HashSet<string>? GetUserPermissions(int userId)
    {
        var cacheKey = $"{CacheKeyPrefix}{userId}";
        return _cache.Get<HashSet<string>>(cacheKey);
    }

    public void LoadUserPermissions(int userId, IAuthApplicationDbContext dbContext)
    {
        // Names from every role the user holds are gathered; a permission granted by two roles
        // appears once after the HashSet below.
        var permissionNames = dbContext.AuthUserRoles
            .Include(ur => ur.Role)
                .ThenInclude(r => r.AuthRolePermissions)
                .ThenInclude(rp => rp.Permission)
            .Where(ur => ur.UserId == userId)
            .SelectMany(ur => ur.Role.AuthRolePermissions.Select(rp => rp.Permission.Name))
            .ToList();

        var cacheKey = $"{CacheKeyPrefix}{userId}";
        _cache.Set(cacheKey, new HashSet<string>(permissionNames), CacheDuration);
    }

    public void InvalidateUserPermissions(int userId)
    {
        var cacheKey = $"{CacheKeyPrefix}{userId}";
        _cache.Remove(cacheKey);
    }
}
