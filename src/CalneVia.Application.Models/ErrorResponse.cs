/*
 * Error envelope with a success flag and an optional detail; ErrorDetail can only be built by
 * passing both its code and message.
 */
namespace CalneVia.Application.Models

{
    public class ErrorResponse
    {
        public bool Success { get; set; }
        public ErrorDetail? Error { get; set; }
    }
    public class ErrorDetail
    {
        public int Code { get; set; }
       public string Message { get; set; }

        public ErrorDetail(int code, string message)
        {
            Code = code;
            Message = message;
        }
    }
}
