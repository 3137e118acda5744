namespace MelviLin.Services.Common;

public static class PasswordPolicy
{
    public const int MinLength = 8;

    /// <summary>
    /// Returns the rules the password fails, each at most once; an empty list means it passes.
    /// </summary>
    public static IReadOnlyList<string> Validate(string password)
    {
        var failures = new List<string>();
        password ??= string.Empty;

        if (password.Length < MinLength)
            failures.Add("MinLength" + MinLength);
        if (!password.Any(char.IsUpper))
            failures.Add("Uppercase");
        if (!password.Any(char.IsLower))
            failures.Add("Lowercase");
        if (!password.Any(char.IsDigit))
            failures.Add("Digit");
        if (!password.Any(c => !char.IsLetterOrDigit(c) && !char.IsWhiteSpace(c)))
            failures.Add("Symbol");

        return failures;
    }

    public static bool IsValid(string password) => Validate(password).Count == 0;
}
