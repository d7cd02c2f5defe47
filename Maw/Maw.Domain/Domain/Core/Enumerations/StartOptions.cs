/*
 * How content starts; AsSetup is the zero value and therefore the default.
 */
namespace Maw.Domain.Core.Enumerations
{
    public enum StartOptions
    {
        AsSetup,
        AutoPlay,
        ContinueLast
    }
}
