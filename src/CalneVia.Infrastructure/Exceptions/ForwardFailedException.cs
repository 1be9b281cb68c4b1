/*
 * An exception for a failed request forward; its detailed constructor builds the message from the
 * request id and the forwarding exception's text.
 */
using System;

namespace CalneVia.Infrastructure.Exceptions
{
    public class ForwardFailedException : Exception
    {
        public ForwardFailedException()
        {
        }

        public ForwardFailedException(string requestId,Exception forwardException)
                 : base($"Forwarding failed for requestId :{requestId} {forwardException}")
        {
        }
    }
}
