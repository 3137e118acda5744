/*
 * Holds shared fixed values: token and password-reset lifetimes, login attempt and lockout limits,
 * user status names, migration timing limits and accepted image file extensions.
 */
namespace MelviLin.Configurations
{
    public static class Constants
    {
        /// <summary>
        /// 1440 minutes is 24 hours, the same value used as the maximum login lockout.
        /// </summary>
        public const int JWT_DURATION_MINUTES = 1440;
        public const int REFRESH_TOKEN_DURATION_DAYS = 30;
        public const int PASSWORD_RESET_EXPIRE_MINUTES = 15;
        public const int PASSWORD_RESET_MAX_ATTEMPTS = 5;
        public const int LOGIN_MAX_ATTEMPTS = 5;
        public const int LOGIN_STARTING_LOCKOUT_MINUTES = 1;
        public const int LOGIN_MAX_LOCKOUT_MINUTES = 1440;

        /// <summary>
        /// Status names are plain strings, so any comparison must match their exact spelling and
        /// case.
        /// </summary>
        public const string USER_STATUS_ACTIVE = "Active";
        public const string USER_STATUS_PENDING_PASSWORD = "PendingPassword";
        public const string USER_STATUS_DISABLED = "Disabled";
        public const string USER_STATUS_PENDING_2FA = "Pending2FA";

        public const int MIGRATION_NONCE_TTL_MINUTES = 5;
        public const int MIGRATION_SETUP_TOKEN_TTL_MINUTES = 60;
        public const int MIGRATION_TIMESTAMP_SKEW_SECONDS = 60;
        public const int MIGRATION_NONCE_RATE_LIMIT_PER_MINUTE = 10;

        /// <summary>
        /// Entries are lowercase and include the leading dot.
        /// </summary>
        public static readonly string[] AllowedImageExtensions = { ".jpeg", ".jpg", ".png" };
    }
}
