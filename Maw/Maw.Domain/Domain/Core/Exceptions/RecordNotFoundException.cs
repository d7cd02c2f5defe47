/*
 * Exception that only carries a message, for a record that was not found.
 */
using System;

namespace Maw.Domain.Core.Exceptions
{
    public class RecordNotFoundException : Exception
    {
        public RecordNotFoundException(string message) : base(message)
        {
        }
    }
}
