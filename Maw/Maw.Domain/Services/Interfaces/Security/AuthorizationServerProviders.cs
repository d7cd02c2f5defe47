namespace Maw.Services.Interfaces.Security
{
    /// <summary>Marks the OAuth server provider of the common edition.</summary>
    public interface IAuthAuthorizationServerProviderCommonEdition
    {
    }

    /// <summary>Marks the OAuth server provider of the desktop edition.</summary>
    public interface IAuthAuthorizationServerProviderDesktopEdition
    {
    }
}
