/*
 * Defines an exception for a rejected file that keeps a type and a detail string and can render
 * itself as a 400 ProblemDetails.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;

namespace MelviLin.Exceptions
{
    public class InvalidFileException : Exception
    {
        public string ErrorType { get; }
        public string ErrorDetail { get; }

        public InvalidFileException(string errorType, string errorDetail)
            : base(errorDetail)
        {
            ErrorType = errorType;
            ErrorDetail = errorDetail;
        }

        /// <summary>
        /// Detail comes from Message, which the base constructor set to errorDetail; Type is
        /// ErrorType and Status is always 400.
        /// </summary>
        public ProblemDetails ToProblemDetails()
        {
            return new ProblemDetails
            {
                Title = "Invalid File",
                Detail = this.Message,
                Type = this.ErrorType,
                Status = StatusCodes.Status400BadRequest
            };
        }
    }

}
