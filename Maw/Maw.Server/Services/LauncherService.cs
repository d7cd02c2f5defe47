/*
 * Stores launchers and their per-playlist-item features for the caller's company, and manages
 * their image files on disk. Every change to an existing launcher first goes through GetOwnAsync,
 * which loads it only when it belongs to the caller's company and throws otherwise. The later
 * UPDATE or DELETE by Id alone therefore only touches owned rows. Image files are named by the
 * server and the launcher row records the name. Assigning a new image or deleting a launcher
 * removes the old file, except for the shared default image, which is never deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Dapper;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.Exceptions;
using Maw.Services.Interfaces;
using Maw.Web.Data;

namespace Maw.Services
{
    /// <summary>
    /// The company's launchers: generic ones, and local ones that belong to one machine. Their images are files in
    /// Images/Launchers under the web root; a launcher without its own image shows the default (blank) one.
    /// </summary>
    public class LauncherService : ILauncherService
    {
        public const string ImagesFolder = "Images/Launchers";
        public const string DefaultImageFileName = "default.png";

        /// <summary>
        /// A column list shared by every SELECT and RETURNING, so all queries map to Launcher the
        /// same way.
        /// </summary>
        private const string Columns = "\"Id\", \"LauncherTitle\", \"LauncherPath\", \"ImageFileName\", \"MachinePhysicalAddress\", \"CompanyId\"";

        // A 1x1 transparent PNG: the blank placeholder image.
        private static readonly byte[] BlankPng = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

        private readonly ICurrentUserDataService _currentUser;

        public LauncherService(ICurrentUserDataService currentUser)
        {
            _currentUser = currentUser;
        }

        /// <summary>
        /// Built under the application's base directory; uploads, the default image and DeleteImage
        /// all take their paths from it.
        /// </summary>
        public static string ImagesPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ImagesFolder);

        /// <summary>
        /// Throws AccessForbiddenException for a user without a company; every ownership check and
        /// every insert passes through here.
        /// </summary>
        private int CompanyId => _currentUser.CompanyId ?? throw new AccessForbiddenException("The user has no company");

        public async Task DeleteLauncher(int id)
        {
            // Ownership check first: a missing Id, or a launcher of another company, throws before
            // anything is deleted.
            var launcher = await GetOwnAsync(id);
            using (var db = new ApplicationDbContext())
                await db.Database.Connection.ExecuteAsync("DELETE FROM \"Launchers\" WHERE \"Id\" = @id", new { id });
            // The file goes after the row, and DeleteImage skips the shared default image.
            DeleteImage(launcher.ImageFileName);
        }

        /// <summary>Inserts a launcher (Id 0) or updates one of the company's; a launcher needs a title.</summary>
        public async Task<Launcher> SetLauncherAsync(Launcher target)
        {
            // A null target also fails here, because the null-conditional yields a null title.
            if (string.IsNullOrWhiteSpace(target?.LauncherTitle)) throw new ArgumentException("The launcher needs a title");
            // The company always comes from the caller, overriding whatever the client sent.
            target.CompanyId = CompanyId;
            // An empty address becomes null, so the launcher counts as generic under the IS NULL
            // filter.
            if (string.IsNullOrEmpty(target.MachinePhysicalAddress)) target.MachinePhysicalAddress = null;
            using (var db = new ApplicationDbContext())
            {
                // Id 0 means a new launcher; RETURNING hands back the stored row with its
                // generated Id.
                if (target.Id == 0)
                    return await db.Database.Connection.QuerySingleAsync<Launcher>(
                        "INSERT INTO \"Launchers\" (\"LauncherTitle\", \"LauncherPath\", \"ImageFileName\", \"MachinePhysicalAddress\", \"CompanyId\") " +
                        "VALUES (@LauncherTitle, @LauncherPath, @ImageFileName, @MachinePhysicalAddress, @CompanyId) RETURNING " + Columns, target);
                // Updates verify ownership first; the UPDATE itself never changes CompanyId.
                await GetOwnAsync(target.Id);
                return await db.Database.Connection.QuerySingleAsync<Launcher>(
                    "UPDATE \"Launchers\" SET \"LauncherTitle\" = @LauncherTitle, \"LauncherPath\" = @LauncherPath, \"ImageFileName\" = @ImageFileName, " +
                    "\"MachinePhysicalAddress\" = @MachinePhysicalAddress WHERE \"Id\" = @Id RETURNING " + Columns, target);
            }
        }

        /// <summary>Saves the uploaded image under a new name; with a form field "launcherId" the launcher takes it. Returns the file name.</summary>
        public async Task<string> UploadLauncherImageAsync(HttpRequestMessage request)
        {
            if (!request.Content.IsMimeMultipartContent()) throw new ArgumentException("The image was lost");
            var parts = await request.Content.ReadAsMultipartAsync();
            // The first part that carries a file name is the image; other parts, such as
            // launcherId, are read as form fields.
            var image = parts.Contents.FirstOrDefault(p => !string.IsNullOrEmpty(p.Headers.ContentDisposition?.FileName))
                ?? throw new ArgumentException("The image was lost");
            // Only the extension of the client's file name is kept, lower-cased after the quotes
            // are trimmed. Example: "Logo.PNG" yields ".png", so the file is stored as 32 hex
            // digits plus ".png".
            string extension = Path.GetExtension(image.Headers.ContentDisposition.FileName.Trim('"')).ToLowerInvariant();
            string fileName = Guid.NewGuid().ToString("N") + extension;
            Directory.CreateDirectory(ImagesPath);
            // The file is written before any launcher is touched, so a name is returned even when
            // no launcherId part is sent.
            File.WriteAllBytes(Path.Combine(ImagesPath, fileName), await image.ReadAsByteArrayAsync());

            var idPart = parts.Contents.FirstOrDefault(p => p.Headers.ContentDisposition?.Name?.Trim('"') == "launcherId");
            // With a launcherId, SetImageAsync checks ownership, records the new name and removes
            // the launcher's previous image.
            if (idPart != null)
                await SetImageAsync(int.Parse(await idPart.ReadAsStringAsync()), fileName);
            return fileName;
        }

        public async Task<string> SetDefaultLauncherImageAsync(int launcherId)
        {
            Directory.CreateDirectory(ImagesPath);
            string path = Path.Combine(ImagesPath, DefaultImageFileName);
            // The placeholder is written only once and then shared; later calls reuse the existing
            // file.
            if (!File.Exists(path)) File.WriteAllBytes(path, BlankPng);
            // SetImageAsync deletes the launcher's previous image of its own; the default file
            // itself is never deleted.
            await SetImageAsync(launcherId, DefaultImageFileName);
            return DefaultImageFileName;
        }

        /// <summary>
        /// The local launchers of one machine, ordered by title, as a list.
        /// </summary>
        public async Task<List<Launcher>> GetLocalByMachineAsync(string physicalAddress)
        {
            using (var db = new ApplicationDbContext())
                return (await db.Database.Connection.QueryAsync<Launcher>(
                    "SELECT " + Columns + " FROM \"Launchers\" WHERE \"MachinePhysicalAddress\" = @physicalAddress ORDER BY \"LauncherTitle\"", new { physicalAddress })).ToList();
        }

        /// <summary>
        /// The three company queries differ only in the SQL filter fragment: TRUE for all
        /// launchers, a null address for generic ones and a non-null address for local ones.
        /// </summary>
        public Task<object> GetAllLaunchersByCompanyAsync(int companyId) => ByCompanyAsync(companyId, "TRUE");

        public Task<object> GetAllGenericLaunchersByCompanyAsync(int companyId) => ByCompanyAsync(companyId, "\"MachinePhysicalAddress\" IS NULL");

        public Task<object> GetAllLocalLaunchersByCompanyAsync(int companyId) => ByCompanyAsync(companyId, "\"MachinePhysicalAddress\" IS NOT NULL");

        /// <summary>
        /// Features are keyed by launcher and playlist item, so one launcher can carry different
        /// settings for each playlist item; the results are ordered by name.
        /// </summary>
        public async Task<object> GetLauncherFeaturesByLauncherIdAsync(int launcherId, int playlistItemId)
        {
            using (var db = new ApplicationDbContext())
                return await db.Database.Connection.QueryAsync<LauncherFeature>(
                    "SELECT \"LauncherId\", \"PlaylistItemId\", \"Name\", \"Value\" FROM \"LauncherFeatures\" " +
                    "WHERE \"LauncherId\" = @launcherId AND \"PlaylistItemId\" = @playlistItemId ORDER BY \"Name\"", new { launcherId, playlistItemId });
        }

        public async Task SetLauncherFeaturesAsync(LauncherFeature target)
        {
            // A missing target or a blank name fails before the ownership check.
            if (string.IsNullOrWhiteSpace(target?.Name)) throw new ArgumentException("The feature needs a name");
            // Features can only be set on launchers of the caller's company.
            await GetOwnAsync(target.LauncherId);
            // The upsert on (LauncherId, PlaylistItemId, Name) replaces the value of an existing
            // feature instead of adding a second row.
            using (var db = new ApplicationDbContext())
                await db.Database.Connection.ExecuteAsync(
                    "INSERT INTO \"LauncherFeatures\" (\"LauncherId\", \"PlaylistItemId\", \"Name\", \"Value\") VALUES (@LauncherId, @PlaylistItemId, @Name, @Value) " +
                    "ON CONFLICT (\"LauncherId\", \"PlaylistItemId\", \"Name\") DO UPDATE SET \"Value\" = excluded.\"Value\"", target);
        }

        /// <summary>
        /// The filter is concatenated into the SQL, and the company id is the argument given, not
        /// the caller's.
        /// </summary>
        private async Task<object> ByCompanyAsync(int companyId, string filter)
        {
            using (var db = new ApplicationDbContext())
                return await db.Database.Connection.QueryAsync<Launcher>(
                    "SELECT " + Columns + " FROM \"Launchers\" WHERE \"CompanyId\" = @companyId AND " + filter + " ORDER BY \"LauncherTitle\"", new { companyId });
        }

        /// <summary>
        /// Returns the launcher only when it belongs to the caller's company. A missing launcher
        /// and another company's launcher both throw the same RecordNotFoundException.
        /// </summary>
        private async Task<Launcher> GetOwnAsync(int id)
        {
            using (var db = new ApplicationDbContext())
                return await db.Database.Connection.QueryFirstOrDefaultAsync<Launcher>(
                    "SELECT " + Columns + " FROM \"Launchers\" WHERE \"Id\" = @id AND \"CompanyId\" = @companyId", new { id, companyId = CompanyId })
                    ?? throw new RecordNotFoundException($"Launcher {id} was not found");
        }

        private async Task SetImageAsync(int launcherId, string fileName)
        {
            // Loaded before the update so that the old file name is still known.
            var launcher = await GetOwnAsync(launcherId);
            using (var db = new ApplicationDbContext())
                await db.Database.Connection.ExecuteAsync("UPDATE \"Launchers\" SET \"ImageFileName\" = @fileName WHERE \"Id\" = @launcherId", new { fileName, launcherId });
            // Comparing the names keeps the file just assigned when the same name is set again.
            // Example: with old "a.png" and new "b.png", a.png is deleted; setting "b.png" again
            // deletes nothing.
            if (launcher.ImageFileName != fileName) DeleteImage(launcher.ImageFileName);
        }

        private static void DeleteImage(string fileName)
        {
            // Null, empty and the shared default name are never deleted.
            if (string.IsNullOrEmpty(fileName) || fileName == DefaultImageFileName) return;
            // GetFileName keeps only the last path segment, so the delete stays inside the images
            // folder.
            string path = Path.Combine(ImagesPath, Path.GetFileName(fileName));
            if (File.Exists(path)) File.Delete(path);
        }
    }
}
