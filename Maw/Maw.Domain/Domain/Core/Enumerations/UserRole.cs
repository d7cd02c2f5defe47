namespace Maw.Domain.Core.Enumerations
{
    /// <summary>
    /// Role ids; the names are the roles "Administrator", "Editor" and "PDF Assigner".
    /// </summary>
    public enum UserRole
    {
        Administrator = 1,
        Editor = 2,
        PdfAssigner = 3
    }
}
