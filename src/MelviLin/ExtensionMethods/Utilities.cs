using System.Security.Cryptography;

namespace MelviLin.ExtensionMethods;

/// <summary>
/// Utilities class for general methods.
/// </summary>
public static class Utilities
{
    /// <summary>
    /// Generate a random numerical code based on defined boundaries.
    /// </summary>
    /// <param name="lowerLimit">The lower limit of the range.</param>
    /// <param name="upperLimit">The upper limit of the range.</param>
    /// <returns>A random numerical code.</returns>
    public static int GenerateNumericalCode(int lowerLimit = 100000, int upperLimit = 999999)
    {
        // GetInt32 excludes the upper limit, so the defaults give 100000 to 999998, always six
        // digits. It throws when lowerLimit is not less than upperLimit.
        return RandomNumberGenerator.GetInt32(lowerLimit, upperLimit);
    }
}
