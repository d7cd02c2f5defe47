/*
 * Exception that only carries a message, for access that is restricted.
 */
using System;

namespace Maw.Domain.Core.Exceptions
{
    public class AccessRestrictedException : Exception
    {
        public AccessRestrictedException(string message) : base(message)
        {
        }
    }
}
