/*
 * Runs the seed routine DataInit.Insert only when the caller's key equals the configured JWT
 * secret. Otherwise it returns an empty list.
 */
using Microsoft.Extensions.Options;
using MelviLin.Configurations;
using MelviLin.Interfaces;
using DrasaRixDB.Models;
using System.Collections.Generic;

namespace MelviLin.Services
{
    public class AuthDataInit : IAuthDataInit
    {
        private readonly AppSettings _appSettings;

        private readonly IAuthApplicationDbContext _db;
        public AuthDataInit(
            IOptions<AppSettings> appSettings,
            IAuthApplicationDbContext db)
        {
            _appSettings = appSettings.Value;
            _db = db;
        }

        public List<string> Init(string k)
        {
            if (k == null)
            {
                return new List<string>();
            }
            // A missing settings object, JWT section or secret makes any non-null key mismatch,
            // which yields an empty list.
            if (k != _appSettings?.JWT?.Secret)
            {
                return new List<string>();
            }
            return DataInit.Insert(_db);
        }
    }
}
