/*
 * Where a client installer comes from: the Gateway, a store, or an internet link.
 */
namespace Maw.Common.Domain.Enums
{
    public enum ClientInstallerSources
    {
        Gateway,
        Store,
        InternetLink
    }
}
