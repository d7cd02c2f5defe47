using System;

namespace Maw.Domain.Core.Exceptions
{
    public class ContentRuntimeInterruptionExceptiion : Exception
    {
        public ContentRuntimeInterruptionExceptiion(string message) : base(message)
        {
        }
    }
}
