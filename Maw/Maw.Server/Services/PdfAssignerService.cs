/*
 * Manages PDF files and single-PDF playlists for the current user and pushes them to screens. PDFs
 * enter through an upload or through the _sap client, and both paths end in StoreAsync. StoreAsync
 * writes the bytes under the files folder and records a MediaFile through FilesRepository. A PDF
 * playlist is an ordinary Playlists row plus a PdfPlaylists row marking it, holding one file item
 * saved and loaded through PlaylistRepository. FindOwnAsync guards every change by checking that
 * mark and the owner. RecreatePlaylistsForTagsAsync resolves the caller's tags to screens through
 * MonitorTagService.QueryAsync, assigns the playlist to each reachable screen and sends it a start
 * command.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Dapper;
using Maw.Domain.Core.Common.MonitorKey;
using Maw.Domain.Core.Constants.Desktop;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.Exceptions;
using Maw.Domain.Core.RealtimeInteraction.Enumerations;
using Maw.Domain.Core.ViewModels.MonitorViewModels;
using Maw.Domain.Core.ViewModels.PdfPlaylistViewModels;
using Maw.Infrastructure.Interfaces;
using Maw.Infrastructure.Interfaces.RealTimeInteraction;
using Maw.Infrastructure.Repositories;
using Maw.Services.Interfaces;
using Maw.Web.Data;
using SapApi;

namespace Maw.Services
{
    /// <summary>
    /// The PDF assigner: PDF files (uploaded, or fetched from SAP by material and cell with the company's SAP
    /// credentials) kept with the media files in ~/Files; PDF playlists, each showing one PDF; and putting a PDF playlist
    /// on the screens that carry the caller's tags, started there at once. The SAP service is a stand-in (stubs/SapApi)
    /// whose folder and user come from the appSettings SapDocumentsFolder, SapUsername and SapPassword.
    /// </summary>
    public class PdfAssignerService : IPdfAssignerService
    {
        /// <summary>
        /// Upper bound on how many PDFs GetRecentPdfFilesAsync returns, newest first.
        /// </summary>
        private const int RecentCount = 20;

        private readonly ICurrentUserDataService _currentUser;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRealTimeSender _sender;

        // Mapped while the request's context is at hand (it does not follow every await here).
        private readonly string _filesFolder = HttpContext.Current.Server.MapPath("~/Files");
        /// <summary>
        /// Built once per service instance in the constructor from appSettings; every download and
        /// connection test goes through it.
        /// </summary>
        private readonly SapClient _sap;

        public PdfAssignerService(ICurrentUserDataService currentUser, IUnitOfWork unitOfWork, IRealTimeSender sender)
        {
            _currentUser = currentUser;
            _unitOfWork = unitOfWork;
            _sender = sender;
            // A missing SapDocumentsFolder setting becomes an empty string. A value starting with
            // ~ is treated as app-relative and mapped to a physical path, and any other value is
            // passed on as it stands.
            string sapFolder = ConfigurationManager.AppSettings["SapDocumentsFolder"] ?? "";
            if (sapFolder.StartsWith("~")) sapFolder = HttpContext.Current.Server.MapPath(sapFolder);
            _sap = new SapClient(sapFolder, ConfigurationManager.AppSettings["SapUsername"], ConfigurationManager.AppSettings["SapPassword"]);
        }

        /// <summary>
        /// Runs the same query as MonitorTagService.GetAllMonitorTagsByUserAsync through its public
        /// static QueryAsync, so each of the caller's tags comes with its screens.
        /// </summary>
        public async Task<object> GetMonitorsGroupedByTagsAsync() =>
            await MonitorTagService.QueryAsync("WHERE t.\"UserId\" = @userId", new { userId = _currentUser.UserId.Value });

        public async Task<object> GetRecentPdfFilesAsync()
        {
            // A file counts as a PDF only when its FileName ends in .pdf in any letter case, since
            // lower is applied before LIKE. Rows are limited to the caller's own files, newest
            // DateCreated first, at most RecentCount of them.
            using (var db = new ApplicationDbContext())
                return await db.Database.Connection.QueryAsync<MediaFile>(
                    "SELECT \"Id\", \"IsActive\", \"UserId\", \"Duration\", \"Title\", \"FileName\", \"Size\" FROM \"Files\" " +
                    "WHERE \"UserId\" = @userId AND lower(\"FileName\") LIKE '%.pdf' ORDER BY \"DateCreated\" DESC LIMIT @RecentCount",
                    new { userId = _currentUser.UserId.Value, RecentCount });
        }

        public async Task<object> GetAllPdfPlaylistsByCurrentUserAsync()
        {
            using (var db = new ApplicationDbContext())
            {
                // The inner join on PdfPlaylists keeps only playlists marked as PDF playlists, so
                // the caller's other playlists are left out. The ids are then loaded in full by
                // PlaylistRepository.
                var ids = await db.Database.Connection.QueryAsync<int>(
                    "SELECT p.\"Id\" FROM \"Playlists\" p JOIN \"PdfPlaylists\" d ON d.\"PlaylistId\" = p.\"Id\" WHERE p.\"UserId\" = @userId",
                    new { userId = _currentUser.UserId.Value });
                return await PlaylistRepository.LoadAsync(db.Database.Connection, ids);
            }
        }

        /// <summary>
        /// Returns null when no file has that id, instead of throwing.
        /// </summary>
        public async Task<string> GetFileTitleByFileIdAsync(string id) => (await _unitOfWork.FilesRepository.GetOneAsync(id))?.Title;

        public async Task<string> GetLocationNameByPhysicalAddressAsync(string physicalAddress)
        {
            // Falls back to the machine's Title when LocationName is null, and returns null when
            // no machine has that address.
            using (var db = new ApplicationDbContext())
                return await db.Database.Connection.QueryFirstOrDefaultAsync<string>(
                    "SELECT COALESCE(\"LocationName\", \"Title\") FROM \"Machines\" WHERE \"PhysicalAddress\" = @physicalAddress", new { physicalAddress });
        }

        /// <summary>Fetches the material's PDF for the cell of the machine's location; returns the stored file's path.</summary>
        public async Task<string> SAPApiDownloadFile(string material, string cell, string physicalAddress)
        {
            // Refused before any download when the caller may not reach the machine.
            if (!await _unitOfWork.MachinesRepository.CheckUserMachineAccessAsync(_currentUser.UserId.Value, physicalAddress))
                throw new AccessForbiddenException("The machine is not of your company.");
            // Credentials come from the company's PdfAssignerSettings row through GetSettings.
            // With no row they are whatever a new PdfAssignerSettings holds.
            var settings = await GetSettings();
            byte[] pdf = _sap.DownloadMaterialPdf(material, cell, settings.Username, settings.Password);
            // The title is the material plus .pdf. For material M100 the title is M100.pdf and the
            // stored name is M100___ followed by the new id and .pdf.
            var file = await StoreAsync($"{material}.pdf", pdf);
            // Returns the full physical path of the stored file rather than its id.
            return Path.Combine(_filesFolder, file.FileName);
        }

        /// <summary>
        /// Reads one settings row per company, keyed by CompanyId. A company without a row gets a
        /// fresh PdfAssignerSettings rather than null, so callers need no null check.
        /// </summary>
        public async Task<PdfAssignerSettings> GetSettings()
        {
            using (var db = new ApplicationDbContext())
                return await db.Database.Connection.QueryFirstOrDefaultAsync<PdfAssignerSettings>(
                    "SELECT \"Username\", \"Password\" FROM \"PdfAssignerSettings\" WHERE \"CompanyId\" = @companyId", new { companyId = _currentUser.CompanyId })
                    ?? new PdfAssignerSettings();
        }

        /// <summary>Stores the uploaded PDF (the request's first file) with the media files.</summary>
        public async Task<object> UploadPdfFileAsync()
        {
            var request = HttpContext.Current.Request;
            // Only the first posted file is taken; any further files in the request are ignored.
            if (request.Files.Count == 0) throw new ArgumentException("The file was lost");
            var posted = request.Files[0];
            // Only the extension of the posted name is checked, ignoring case, so REPORT.PDF
            // passes; the bytes themselves are not inspected.
            if (!string.Equals(Path.GetExtension(posted.FileName), ".pdf", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Only PDF files are taken.");
            using (var buffer = new MemoryStream())
            {
                // The whole upload is copied into memory because StoreAsync takes a byte array.
                // Path.GetFileName drops any directory part included in the posted name.
                posted.InputStream.CopyTo(buffer);
                return await StoreAsync(Path.GetFileName(posted.FileName), buffer.ToArray());
            }
        }

        /// <summary>
        /// A synchronous client call wrapped in a completed task. It tests the credentials given,
        /// not the stored ones.
        /// </summary>
        public Task<bool> TestSAPConnection(string username, string password) => Task.FromResult(_sap.TestConnection(username, password));

        /// <summary>
        /// Upsert on CompanyId: the first save inserts the row, and later saves overwrite both
        /// fields with the EXCLUDED, meaning incoming, values.
        /// </summary>
        public async Task UpdateSettings(PdfAssignerSettings settings)
        {
            using (var db = new ApplicationDbContext())
                await db.Database.Connection.ExecuteAsync(
                    "INSERT INTO \"PdfAssignerSettings\" (\"CompanyId\", \"Username\", \"Password\") VALUES (@companyId, @Username, @Password) " +
                    "ON CONFLICT (\"CompanyId\") DO UPDATE SET \"Username\" = EXCLUDED.\"Username\", \"Password\" = EXCLUDED.\"Password\"",
                    new { companyId = _currentUser.CompanyId, settings.Username, settings.Password });
        }

        /// <summary>Assigns the PDF playlist to the screens that carry the tags and starts it there; returns the screens whose machine is not reached.</summary>
        public async Task<object> RecreatePlaylistsForTagsAsync(UpdateMonitorsPlaylistViewModel model)
        {
            // FindOwnAsync throws unless the id is a PDF playlist owned by the caller. It returns
            // the playlist fully loaded so it can travel in the start message.
            var playlist = await FindOwnAsync(model.PdfPlaylistId);
            // Tag ids are filtered to the caller's own tags, so other users' ids are dropped
            // without error. A null list becomes an empty array, which matches nothing and gives
            // an empty result.
            var tags = await MonitorTagService.QueryAsync("WHERE t.\"UserId\" = @userId AND t.\"Id\" = ANY(@ids)",
                new { userId = _currentUser.UserId.Value, ids = model.MonitorTagIds ?? new int[0] });
            var missed = new List<MonitorKey>();
            // Screens are grouped by the text of MonitorKey.ToString() and the first of each group
            // is kept. A screen reached through two of the selected tags is therefore handled once
            // when both give the same text.
            foreach (var key in tags.SelectMany(t => t.Monitors).GroupBy(k => k.ToString()).Select(g => g.First()))
            {
                // assigned stays 0 when the machine is out of the caller's reach and also when no
                // Monitors row matches the screen. Either way the screen goes into missed and no
                // message is sent.
                int assigned = 0;
                if (await _unitOfWork.MachinesRepository.CheckUserMachineAccessAsync(_currentUser.UserId.Value, key.MachinePhysicalAddress))
                    using (var db = new ApplicationDbContext())
                        assigned = await db.Database.Connection.ExecuteAsync(
                            "UPDATE \"Monitors\" SET \"IdAssignedPlaylist\" = @Id WHERE \"MachinePhysicalAddress\" = @MachinePhysicalAddress AND \"MonitorHandler\" = @MonitorHandler",
                            new { playlist.Id, key.MachinePhysicalAddress, key.MonitorHandler });
                if (assigned == 0)
                {
                    missed.Add(key);
                    continue;
                }
                // Sent only to the machine's group, after its row was updated. The Start package
                // has the same shape PlayerService sends, with ScreenId naming the screen by its
                // monitor handler.
                await _sender.SendToGroupsAsync(new[] { key.MachinePhysicalAddress }, SignalRApiConstants.HandlePlaylist,
                    new { ScreenId = key.MonitorHandler, Playlist = playlist, PlayerHandlingType = PlayerHandlingType.Start, NotifyIconTitle = playlist.Title, NotifyIconText = "Player: Start" });
            }
            // The screens that were not reached; an empty list means every screen was assigned and
            // notified.
            return missed;
        }

        public async Task<object> CreatePdfPlaylistAsync(CreatePdfPlaylistViewModel model)
        {
            // PdfFileAsync throws ArgumentException unless the file exists and its stored name
            // ends in .pdf.
            var file = await PdfFileAsync(model.FileId);
            using (var db = new ApplicationDbContext())
            {
                var connection = db.Database.Connection;
                // IsRepeated is always true for a PDF playlist, and a missing title falls back to
                // the file's title.
                int id = await connection.ExecuteScalarAsync<int>(
                    "INSERT INTO \"Playlists\" (\"Title\", \"IsRepeated\", \"UserId\") VALUES (@Title, true, @userId) RETURNING \"Id\"",
                    new { Title = model.Title ?? file.Title, userId = _currentUser.UserId.Value });
                // This marker row is what FindOwnAsync and GetAllPdfPlaylistsByCurrentUserAsync
                // look for. Without it the playlist is not treated as a PDF playlist by this
                // service.
                await connection.ExecuteAsync("INSERT INTO \"PdfPlaylists\" (\"PlaylistId\") VALUES (@id)", new { id });
                // The playlist gets exactly one item, pointing at the file.
                await PlaylistRepository.SaveItemsAsync(connection, id, new[] { Item(file) });
                return await PlaylistRepository.LoadOneAsync(connection, id);
            }
        }

        public async Task<object> UpdatePdfPlaylistAsync(int id, UpdatePdfPlaylistViewModel model)
        {
            var playlist = await FindOwnAsync(id);
            var file = await PdfFileAsync(model.FileId);
            using (var db = new ApplicationDbContext())
            {
                var connection = db.Database.Connection;
                // A null title keeps the current one.
                await connection.ExecuteAsync("UPDATE \"Playlists\" SET \"Title\" = @Title WHERE \"Id\" = @id", new { Title = model.Title ?? playlist.Title, id });
                var item = Item(file);
                // Copies the current first item's id onto the new item, or 0 when the playlist has
                // none, before the item is passed to SaveItemsAsync. PlaylistItems here is the
                // state FindOwnAsync loaded before this update.
                item.Id = playlist.PlaylistItems.FirstOrDefault()?.Id ?? 0;
                await PlaylistRepository.SaveItemsAsync(connection, id, new[] { item });
                return await PlaylistRepository.LoadOneAsync(connection, id);
            }
        }

        public async Task DeletePdfPlaylistAsync(int id)
        {
            // FindOwnAsync confirms this is the caller's PDF playlist; only the Playlists row is
            // deleted by this statement.
            await FindOwnAsync(id);
            using (var db = new ApplicationDbContext())
                await db.Database.Connection.ExecuteAsync("DELETE FROM \"Playlists\" WHERE \"Id\" = @id", new { id });
        }

        /// <summary>
        /// Maps a stored file to a file-type playlist item carrying the file's id and title.
        /// </summary>
        private static PlaylistItem Item(MediaFile file) => new PlaylistItem { PlaylistItemType = PlaylistItemType.File, FileId = file.Id, Title = file.Title };

        private async Task<MediaFile> PdfFileAsync(string fileId)
        {
            // A null id is refused without a lookup. The extension test uses the stored FileName,
            // not the title.
            var file = fileId == null ? null : await _unitOfWork.FilesRepository.GetOneAsync(fileId);
            if (file == null || !file.FileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("No such PDF file.");
            return file;
        }

        private async Task<Playlist> FindOwnAsync(int id)
        {
            using (var db = new ApplicationDbContext())
            {
                // Because of the inner join on PdfPlaylists, the id of an ordinary playlist counts
                // as not found here.
                string owner = await db.Database.Connection.QueryFirstOrDefaultAsync<string>(
                    "SELECT p.\"UserId\" FROM \"Playlists\" p JOIN \"PdfPlaylists\" d ON d.\"PlaylistId\" = p.\"Id\" WHERE p.\"Id\" = @id", new { id });
                if (owner == null) throw new RecordNotFoundException($"PDF playlist {id} not found.");
                if (owner != _currentUser.UserId.Value) throw new AccessForbiddenException("The PDF playlist is another user's.");
                // Reuses the open context to load the playlist with its items for the caller.
                return await PlaylistRepository.LoadOneAsync(db.Database.Connection, id);
            }
        }

        /// <summary>Keeps the bytes in ~/Files under "&lt;name&gt;___&lt;id&gt;&lt;extension&gt;", as uploads are kept, and records the file.</summary>
        private async Task<MediaFile> StoreAsync(string title, byte[] content)
        {
            // Size is kept in kilobytes to two decimals, so 1536 bytes gives 1.5. The new Guid id
            // also goes into the file name, so two files with the same title get different names.
            var file = new MediaFile { Id = Guid.NewGuid().ToString(), UserId = _currentUser.UserId.Value, Title = title, Size = Math.Round(content.Length / 1024.0, 2) };
            // A title report.pdf with id abc gives report___abc.pdf; a title without an extension
            // gives a name without one.
            file.FileName = $"{Path.GetFileNameWithoutExtension(title)}___{file.Id}{Path.GetExtension(title)}";
            // CreateDirectory does nothing when the folder already exists, so the call is harmless
            // on every store.
            Directory.CreateDirectory(_filesFolder);
            File.WriteAllBytes(Path.Combine(_filesFolder, file.FileName), content);
            // The record is added only after the bytes have been written.
            await _unitOfWork.FilesRepository.AddAsync(file);
            return file;
        }
    }
}
