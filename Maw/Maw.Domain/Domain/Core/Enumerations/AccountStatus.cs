/*
 * Account states; Active is the zero value and therefore the default.
 */
namespace Maw.Domain.Core.Enumerations
{
    public enum AccountStatus
    {
        Active,
        Trial,
        Disabled
    }
}
