using Microsoft.Extensions.Caching.Memory;
using System.Security.Cryptography;
using MelviLin.Interfaces;

namespace MelviLin.Services
{
    /// <summary>
    /// Expires is kept so a failed attempt can store the entry again without moving its deadline.
    /// </summary>
    internal sealed record PinLoginAttempt(string Pin, int Attempts, DateTimeOffset Expires);

    public sealed class PinService: IPinService
    {
        private const int PIN_CACHE_LIFE_MINUTES = 20; //Lifetime of the login pin in minutes
        private const string PIN_CACHE_KEY_TEMPLATE = "pin_{user_emailOrUsername}{cif}"; //Pin cache key template
        private const int MAX_ATTEMPTS = 5; //Maximum number of failed pin attempts

        private readonly IMemoryCache _cache;

        public PinService(IMemoryCache cache)
        {
            _cache = cache;
        }

        /// <summary>
        /// Generates a random 6 digit pin, appending leading zeros if necessary
        /// </summary>
        public string GeneratePin(string emailOrUsername, string cif)
        {
            // The upper bound is exclusive, giving 0 to 999999; D6 pads with zeros, so 4217
            // becomes "004217".
            string pin = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
            string cacheKey = GetCacheKey(emailOrUsername, cif);
            DateTimeOffset expires = DateTimeOffset.UtcNow.AddMinutes(PIN_CACHE_LIFE_MINUTES);
            // Size 10 counts against the cache's SizeLimit when one is set; a size-limited cache
            // refuses entries that have no size.
            MemoryCacheEntryOptions memoryCacheEntryOptions = new MemoryCacheEntryOptions()
                .SetAbsoluteExpiration(expires)
                .SetPriority(CacheItemPriority.Normal)
                .SetSize(10);
            // A new pin for the same key replaces the old one and resets the attempt count to
            // zero.
            _cache.Set(cacheKey, new PinLoginAttempt(pin, 0, expires), memoryCacheEntryOptions);
            return pin;
        }

        /// <summary>
        /// Checks if the provided pin is valid for the provided username/email address. Removes the pin from the cache if invalid.
        /// </summary>
        public bool IsPinValid(string emailOrUsername, string cif, string pin)
        {
            string cacheKey = GetCacheKey(emailOrUsername, cif);
            if (_cache.TryGetValue(cacheKey, out PinLoginAttempt? pinLoginAttempt) == false)
                return false;
            // A wrong pin only raises the count. The entry is dropped once five failures are
            // stored, and after that even the right pin is refused.
            if (pinLoginAttempt!.Attempts >= MAX_ATTEMPTS)
            {
                _cache.Remove(cacheKey);
                return false;
            }
            // A null pin throws here. A matching pin works only once.
            if (pin.Equals(pinLoginAttempt.Pin))
            {
                _cache.Remove(cacheKey);
                return true;
            }
            // Re-set with the PIN's own expiry, so a wrong try neither drops nor extends its lifetime.
            _cache.Set(cacheKey, pinLoginAttempt with { Attempts = pinLoginAttempt.Attempts + 1 },
                new MemoryCacheEntryOptions().SetAbsoluteExpiration(pinLoginAttempt.Expires).SetSize(10));
            return false;
        }

        private static string GetCacheKey(string emailOrUsername, string cif) =>
            PIN_CACHE_KEY_TEMPLATE.Replace("{user_emailOrUsername}", emailOrUsername).Replace("{cif}", cif);
    }
}
