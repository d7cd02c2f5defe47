/*
 * Exception that only carries a message, for content that is interrupted while running.
 */
using System;

namespace Maw.Domain.Core.Exceptions
{
    public class ContentRuntimeInterruptionException : Exception
    {
        public ContentRuntimeInterruptionException(string message) : base(message)
        {
        }
    }
}
