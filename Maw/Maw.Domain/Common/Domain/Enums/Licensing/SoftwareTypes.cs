/*
 * Licensed software types; Maw is the only value and the default.
 */
namespace Maw.Common.Domain.Enums.Licensing
{
    public enum SoftwareTypes
    {
        Maw
    }
}
