// Stand-in for the SAP service of the PDF assigner (an outside host that is not rebuilt). Its documents are the PDF
// files of one folder, named "<material>.pdf" (or "<material>_<cell>.pdf" for a cell's own version), and it knows one
// user, both given by the Gateway's settings.
using System;
using System.IO;

namespace SapApi
{
    public class SapClient
    {
        private readonly string _documentsFolder;
        private readonly string _username;
        private readonly string _password;

        public SapClient(string documentsFolder, string username, string password)
        {
            _documentsFolder = documentsFolder;
            _username = username;
            _password = password;
        }

        /// <summary>True when the service is there and takes the credentials.</summary>
        public bool TestConnection(string username, string password) =>
            Directory.Exists(_documentsFolder) && !string.IsNullOrEmpty(_username) && username == _username && password == _password;

        /// <summary>The material's PDF for the cell; refused credentials or an unknown material throw.</summary>
        public byte[] DownloadMaterialPdf(string material, string cell, string username, string password)
        {
            if (!TestConnection(username, password)) throw new UnauthorizedAccessException("SAP refused the credentials.");
            if (string.IsNullOrEmpty(material) || material.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || (cell ?? "").IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("Not a material number: " + material);
            string forCell = Path.Combine(_documentsFolder, $"{material}_{cell}.pdf");
            string path = File.Exists(forCell) ? forCell : Path.Combine(_documentsFolder, material + ".pdf");
            if (!File.Exists(path)) throw new FileNotFoundException("SAP has no document for material " + material);
            return File.ReadAllBytes(path);
        }
    }
}
