/*
 * Defines an exception type that wraps a message and an optional inner exception.
 */
using System;

namespace DrasaRix.Interfaces
{
    public sealed class AnafUnavailableException : Exception
    {
        public AnafUnavailableException(string message, Exception inner = null)
          : base(message, inner) { }
    }
}
