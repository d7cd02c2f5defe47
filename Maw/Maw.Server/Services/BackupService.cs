/*
 * Exports and imports the whole database, and optionally the media folders, as a zip archive,
 * using PostgreSQL COPY through Npgsql. Export writes each table as a CSV entry under data/ and
 * each media folder under media/, and saves the archive in ExportFolder. Import reads the uploaded
 * archive, replaces all table data in one transaction, rewrites the media folders the archive
 * contains, and then signals the Desktop group. TablesAsync gives both paths the same alphabetical
 * list of tables in the current schema.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Dapper;
using Ionic.Zip;
using Maw.Domain.Core.Constants.Desktop;
using Maw.Infrastructure.Interfaces.RealTimeInteraction;
using Maw.Services.Interfaces;
using Maw.Web.Data;
using Npgsql;

namespace Maw.Services
{
    /// <summary>
    /// Backups of the data: every table of the database as CSV (PostgreSQL COPY) under "data/", and, when asked, the
    /// media folders under "media/", in a zip archive encrypted with the password (AES-256). The archives are written
    /// into App_Data/Backups. An import replaces all the data (and the media the archive holds), then tells the
    /// desktops to check their tokens.
    /// </summary>
    public class BackupService : IBackupService
    {
        /// <summary>
        /// These entry prefixes are how import tells data from media, so export and import must
        /// keep them equal.
        /// </summary>
        private const string DataFolder = "data/";
        private const string MediaFolder = "media/";

        /// <summary>The media folders under the web root: uploaded files and launcher images.</summary>
        public static readonly string[] MediaFolders = { "Files", LauncherService.ImagesFolder };

        private readonly IRealTimeSender _realTimeSender;

        public BackupService(IRealTimeSender realTimeSender)
        {
            _realTimeSender = realTimeSender;
        }

        public static string ExportFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "Backups");

        public async Task<string> CreateDataArchiveAsync(bool isMediaIncluded, string password)
        {
            Directory.CreateDirectory(ExportFolder);
            // The name comes from the local time down to milliseconds, so exports a second apart
            // don't share a file.
            string fileName = $"backup_{DateTime.Now:yyyyMMdd_HHmmss_fff}.zip";
            using (var db = new ApplicationDbContext())
            using (var zip = new ZipFile())
            {
                // An empty or null password saves the archive without encryption.
                if (!string.IsNullOrEmpty(password))
                {
                    zip.Password = password;
                    zip.Encryption = EncryptionAlgorithm.WinZipAes256;
                }
                // The cast requires an Npgsql connection, because COPY export is Npgsql-specific.
                var connection = (NpgsqlConnection)db.Database.Connection;
                await connection.OpenAsync();
                foreach (string table in await TablesAsync(connection))
                    using (var reader = connection.BeginTextExport($"COPY \"{table}\" TO STDOUT (FORMAT csv, HEADER)"))
                        zip.AddEntry(DataFolder + table + ".csv", reader.ReadToEnd(), new UTF8Encoding(false));
                if (isMediaIncluded)
                    foreach (string folder in MediaFolders.Where(f => Directory.Exists(WebPath(f))))
                        zip.AddDirectory(WebPath(folder), MediaFolder + folder);
                zip.Save(Path.Combine(ExportFolder, fileName));
            }
            // Only the file name is returned, and GetFullPathToBackupExportFileAsync turns it back
            // into a path.
            return fileName;
        }

        public Task<string> GetFullPathToBackupExportFileAsync(string fileName)
        {
            // Path.GetFileName drops any directories, so "../x.zip" resolves to x.zip inside
            // ExportFolder.
            return Task.FromResult(Path.Combine(ExportFolder, Path.GetFileName(fileName)));
        }

        public async Task ImportDataFromBackupFile(string password)
        {
            var files = HttpContext.Current.Request.Files;
            if (files.Count == 0) throw new ArgumentException("The backup file was lost");
            var data = new Dictionary<string, string>();
            var media = new List<ZipEntry>();
            using (var zip = ZipFile.Read(files[0].InputStream))
            {
                try
                {
                    // Directory entries are skipped, and entries outside data/ and media/ are
                    // ignored.
                    foreach (var entry in zip.Where(e => !e.IsDirectory))
                    {
                        if (entry.FileName.StartsWith(DataFolder))
                            using (var text = new MemoryStream())
                            {
                                // A wrong password throws BadPasswordException here, before any
                                // data is changed.
                                entry.ExtractWithPassword(text, password);
                                // The table name is the file name without its extension, for
                                // example "data/Machines.csv" gives "Machines".
                                data[Path.GetFileNameWithoutExtension(entry.FileName)] = new UTF8Encoding(false).GetString(text.ToArray());
                            }
                        else if (entry.FileName.StartsWith(MediaFolder))
                            media.Add(entry);
                    }
                }
                catch (BadPasswordException)
                {
                    throw new ArgumentException("The password does not open this backup");
                }
                // An archive with no data entries is refused while the database is still
                // untouched.
                if (data.Count == 0) throw new ArgumentException("The file is not a backup");

                // The tables are replaced and committed before any media file is touched.
                await ReplaceDataAsync(data);

                // Only the media folders that the archive holds entries for are deleted, and the
                // others stay as they were.
                foreach (string folder in MediaFolders.Where(f => media.Any(e => e.FileName.StartsWith(MediaFolder + f + "/"))))
                    if (Directory.Exists(WebPath(folder))) Directory.Delete(WebPath(folder), true);
                foreach (var entry in media)
                {
                    // The prefix is stripped so entries land under the web root, for example
                    // "media/Files/a.png" goes to Files/a.png.
                    string target = WebPath(entry.FileName.Substring(MediaFolder.Length));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (var file = File.Create(target)) entry.ExtractWithPassword(file, password);
                }
            }
            // The import ends by telling every desktop in the Desktop group to check its token.
            await _realTimeSender.SendToGroupsAsync(new[] { "Desktop" }, SignalRApiConstants.CheckTokenAfterImportNewBackup);
        }

        public Task ClearExportBackupFolder()
        {
            if (Directory.Exists(ExportFolder))
                foreach (string file in Directory.GetFiles(ExportFolder)) File.Delete(file);
            return Task.CompletedTask;
        }

        /// <summary>In one transaction: empties every table, loads the archive's tables parents first, and moves the id sequences past the loaded rows.</summary>
        private static async Task ReplaceDataAsync(Dictionary<string, string> data)
        {
            // If an exception is thrown before Commit, disposing the transaction rolls it back, so
            // the old data stays.
            using (var db = new ApplicationDbContext())
            {
                var connection = (NpgsqlConnection)db.Database.Connection;
                await connection.OpenAsync();
                using (var transaction = connection.BeginTransaction())
                {
                    var tables = await TablesAsync(connection);
                    // Every table is emptied, including tables the archive lacks. RESTART IDENTITY
                    // resets their sequences, and CASCADE also empties tables that reference them.
                    await connection.ExecuteAsync("TRUNCATE " + string.Join(", ", tables.Select(t => $"\"{t}\"")) + " RESTART IDENTITY CASCADE", transaction: transaction);
                    // Foreign keys are read as child and parent pairs. Self-references are left
                    // out so a table never waits on itself.
                    var links = await connection.QueryAsync<(string Child, string Parent)>(
                        "SELECT ch.relname, pa.relname FROM pg_constraint c JOIN pg_class ch ON ch.oid = c.conrelid JOIN pg_class pa ON pa.oid = c.confrelid " +
                        "WHERE c.contype = 'f' AND c.conrelid <> c.confrelid", transaction: transaction);
                    // Only tables present both in the database and in the archive are loaded, in
                    // alphabetical order.
                    var pending = tables.Where(data.ContainsKey).ToList();
                    while (pending.Count > 0)
                    {
                        // The first pending table with no pending parent is loaded next. If all of
                        // them wait, as in a cycle, the first is taken anyway.
                        string table = pending.FirstOrDefault(t => !links.Any(l => l.Child == t && pending.Contains(l.Parent))) ?? pending[0];
                        pending.Remove(table);
                        string csv = data[table];
                        // The first line of the CSV is its header, and an empty table entry is
                        // skipped.
                        string header = csv.Split(new[] { '\n' }, 2)[0].TrimEnd('\r');
                        if (header.Length == 0) continue;
                        // Each column name is quoted to keep its case, for example Id,"Name"
                        // becomes "Id", "Name".
                        header = string.Join(", ", header.Split(',').Select(c => $"\"{c.Trim('"')}\""));
                        // COPY with HEADER skips the header line of the written text, so the whole
                        // CSV is sent as is.
                        using (var writer = connection.BeginTextImport($"COPY \"{table}\" ({header}) FROM STDIN (FORMAT csv, HEADER)"))
                            writer.Write(csv);
                    }
                    var serials = await connection.QueryAsync<(string Table, string Column)>(
                        "SELECT table_name, column_name FROM information_schema.columns WHERE table_schema = current_schema() AND column_default LIKE 'nextval%'",
                        transaction: transaction);
                    // Each serial column's sequence is set to the column's maximum plus one, with
                    // is_called false, so the next insert gets that value. An empty table gets 1.
                    foreach (var (table, column) in serials)
                        await connection.ExecuteAsync(
                            $"SELECT setval(pg_get_serial_sequence(@table, @column), COALESCE((SELECT MAX(\"{column}\") FROM \"{table}\"), 0) + 1, false)",
                            new { table = $"\"{table}\"", column }, transaction);
                    transaction.Commit();
                }
            }
        }

        private static async Task<List<string>> TablesAsync(NpgsqlConnection connection)
        {
            // Only base tables of the current schema are listed, sorted by name, so views are
            // neither exported nor truncated.
            return (await connection.QueryAsync<string>(
                "SELECT table_name FROM information_schema.tables WHERE table_schema = current_schema() AND table_type = 'BASE TABLE' ORDER BY table_name")).ToList();
        }

        /// <summary>
        /// Relative paths are resolved against the application base directory, which the media
        /// folders live under.
        /// </summary>
        private static string WebPath(string relative) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relative);
    }
}
