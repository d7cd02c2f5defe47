namespace Maw.Domain.Core.Constants.Common
{
    /// <summary>
    /// Parts of a key line "[HKEY_LOCAL_MACHINE\..." of a .reg file.
    /// </summary>
    public static class RegistryConstants
    {
        public const string HkeyLocalMachineEntry = "HKEY_LOCAL_MACHINE";
        public const string BackSlashSplitter = "\\";
    }
}
