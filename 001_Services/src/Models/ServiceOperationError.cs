/*
 * An error that carries a code of any type; the non-generic form fixes the code type to string.
 */
namespace Services.Models
{
    public class ServiceOperationError : ServiceOperationError<string>
    {
        public ServiceOperationError(string errorCode) : base(errorCode)
        {
        }
    }

    public class ServiceOperationError<TErrorCode>
    {
        public TErrorCode ErrorCode { get; private set; }

        public ServiceOperationError(TErrorCode errorCode)
        {
            ErrorCode = errorCode;
        }
    }
}
