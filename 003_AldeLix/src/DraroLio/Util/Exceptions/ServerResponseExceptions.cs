using System;

namespace AldeLix.DraroLio.Util.Exceptions
{
    /// <summary>The gateway refused the call: no token, or an expired or revoked one.</summary>
    public class UnauthorizedResponseException : Exception
    {
        public UnauthorizedResponseException(string message) : base(message) { }

        public UnauthorizedResponseException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>The gateway answered with a server error.</summary>
    public class InternalServerErrorException : Exception
    {
        public InternalServerErrorException(string message) : base(message) { }

        public InternalServerErrorException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>The gateway could not be reached.</summary>
    public class ConnectionFailureException : Exception
    {
        public ConnectionFailureException(string message) : base(message) { }

        public ConnectionFailureException(string message, Exception innerException) : base(message, innerException) { }
    }
}
