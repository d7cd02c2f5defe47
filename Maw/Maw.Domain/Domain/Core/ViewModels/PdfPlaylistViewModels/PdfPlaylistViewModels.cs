namespace Maw.Domain.Core.ViewModels.PdfPlaylistViewModels
{
    /// <summary>A playlist that shows one PDF file.</summary>
    public class CreatePdfPlaylistViewModel
    {
        public string Title { get; set; }

        public string FileId { get; set; }
    }

    public class UpdatePdfPlaylistViewModel : CreatePdfPlaylistViewModel
    {
    }

    /// <summary>Credentials of the SAP service the PDF files are fetched from.</summary>
    public class PdfAssignerSettings
    {
        public string Username { get; set; }

        public string Password { get; set; }
    }
}
