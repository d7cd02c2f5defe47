/*
 * Exception that only carries a message, for access that is forbidden.
 */
using System;

namespace Maw.Domain.Core.Exceptions
{
    public class AccessForbiddenException : Exception
    {
        public AccessForbiddenException(string message) : base(message)
        {
        }
    }
}
