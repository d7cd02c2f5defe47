namespace Maw.Domain.Core.ViewModels.PdfPlaylistViewModels
{
    public class CreatePdfPlaylistViewModel
    {
    }

    public class UpdatePdfPlaylistViewModel
    {
    }

    /// <summary>Credentials of the SAP service the PDF files are fetched from.</summary>
    public class PdfAssignerSettings
    {
        public string Username { get; set; }

        public string Password { get; set; }
    }
}
