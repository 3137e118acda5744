namespace MelviLin.Results
{
    /// <summary>
    /// Classifies the cause of a failed operation.
    /// </summary>
    public enum ErrorType
    {
        /// <summary>Generic business failure.</summary>
        Failure = 0,

        /// <summary>Input failed validation.</summary>
        Validation = 1,

        /// <summary>Unexpected server-side problem.</summary>
        Problem = 2,

        /// <summary>The requested resource does not exist.</summary>
        NotFound = 3,

        /// <summary>The request conflicts with the current state of the resource.</summary>
        Conflict = 4
    }
}
