/*
 * Base result types for service operations: a success flag with a read-only error list, and a
 * derived form that adds a typed result value. Success is taken as given and is not derived from
 * the errors.
 */
using System.Collections.Generic;

namespace Services.Models
{
    public class ServiceOperationResult<TServiceOperationError>
    {
        public bool Success { get; private set; }
        public IReadOnlyList<TServiceOperationError> Errors { get; private set; }

        public ServiceOperationResult(bool success, IEnumerable<TServiceOperationError> errors)
        {
            Success = success;
            // Copies the errors into a new list, so a null argument becomes an empty list and
            // later changes to the caller's sequence do not show here.
            Errors = new List<TServiceOperationError>(errors == null ? new List<TServiceOperationError>() : errors);
        }
    }

    public class ServiceOperationResult<TServiceOperationResult, TServiceOperationError> :
        ServiceOperationResult<TServiceOperationError>
    {
        public TServiceOperationResult Result { get; private set; }

        public ServiceOperationResult(TServiceOperationResult result, bool success, IEnumerable<TServiceOperationError> errors) : base(
            success, errors)
        {
            Result = result;
        }
    }
}
