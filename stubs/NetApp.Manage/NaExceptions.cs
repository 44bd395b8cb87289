// Replacement for NetApp's ONTAPI client library, which no registry serves: the errors of a call.
using System;

namespace NetApp.Manage
{
    // The storage system refused the credentials (HTTP 401).
    public class NaAuthException : Exception
    {
        public NaAuthException(string message) : base(message)
        {
        }
    }

    // The call reached the storage system and came back with status "failed".
    public class NaApiFailedException : Exception
    {
        public NaApiFailedException(string reason, int errno) : base(string.Format("{0} (errno {1})", reason, errno))
        {
        }
    }

    // No ONTAPI answer: no connection, another HTTP status, or a body that is no ONTAPI document.
    public class NaProtocolException : Exception
    {
        public NaProtocolException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
