/*
 * Kinds of reported error; Custom is the zero value and therefore the default.
 */
namespace Maw.Domain.Core.Enumerations
{
    public enum ErrorType
    {
        Custom,
        Error,
        SystemError,
        Desktop,
        OtherClient
    }
}
