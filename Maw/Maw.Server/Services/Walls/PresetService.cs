/*
 * Sends preset commands to a machine's group and keeps saved presets in the Presets table through
 * Dapper. Starting creation and refreshing pass the caller's user id so the machine knows whom to
 * answer. NotifyUserWithPresetAsync sends a preset to the group named by a user id. Saved presets
 * are stored as JSON of the Preset model and turned back into PresetViewModel by Shape on every
 * read. Inserts and selects return the same columns, so one Row type serves both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Maw.Common.Domain.Models.WallsModels;
using Maw.Domain.Core.Constants.Desktop;
using Maw.Domain.Core.Exceptions;
using Maw.Domain.Core.ViewModels.WallsViewModels.PresetViewModels;
using Maw.Infrastructure.Interfaces.RealTimeInteraction;
using Maw.Services.Interfaces;
using Maw.Services.Interfaces.Walls;
using Maw.Web.Data;
using Newtonsoft.Json;

namespace Maw.Services.Walls
{
    /// <summary>
    /// Walls presets: the desktop makes the current one (it posts it to notify-user-with-preset, passed on to the
    /// user's web clients), the user keeps them per machine (table Presets, the preset as JSON) and applies them.
    /// </summary>
    public class PresetService : IPresetService
    {
        private const string Columns = "\"Id\", \"Title\", \"MachinePhysicalAddress\", \"Preset\"";

        private readonly IRealTimeSender _sender;
        private readonly ICurrentUserDataService _currentUser;

        public PresetService(IRealTimeSender sender, ICurrentUserDataService currentUser)
        {
            _sender = sender;
            _currentUser = currentUser;
        }

        public Task StartPresetPackageCreationAsync(string physicalAddress) =>
            _sender.SendToGroupsAsync(new[] { physicalAddress }, SignalRApiConstants.StartPresetPackageCreation, _currentUser.UserId.Value);

        public Task RefreshPresetAsync(string physicalAddress) =>
            _sender.SendToGroupsAsync(new[] { physicalAddress }, SignalRApiConstants.RefreshPreset, _currentUser.UserId.Value);

        public Task NotifyUserWithPresetAsync(string userId, PresetViewModel preset) =>
            _sender.SendToGroupsAsync(new[] { userId }, "NotifyUserWithPreset", preset);

        /// <summary>The desktop takes the preset as JSON; call count 0 makes it report the result to the user.</summary>
        public Task ApplyPresetAsync(string physicalAddress, PresetViewModel preset) =>
            _sender.SendToGroupsAsync(new[] { physicalAddress }, SignalRApiConstants.ApplyPresetOnMachine,
                JsonConvert.SerializeObject((Preset)preset), _currentUser.UserId.Value, 0);

        public async Task<object> CreatePresetAsync(CreatePresetViewModel model)
        {
            // The cast holds because CreatePresetsAsync always builds a List<object>; Single then
            // returns the one shaped row.
            return ((List<object>)await CreatePresetsAsync(new[] { model })).Single();
        }

        public async Task<object> CreatePresetsAsync(IEnumerable<CreatePresetViewModel> models)
        {
            // A null sequence becomes empty, so nothing is inserted and an empty list comes back.
            var list = models?.ToList() ?? new List<CreatePresetViewModel>();
            // All models are validated before the first insert, so one bad model means none is
            // stored.
            if (list.Any(m => m == null || string.IsNullOrWhiteSpace(m.Title) || string.IsNullOrEmpty(m.MachinePhysicalAddress) || m.Preset == null))
                throw new ArgumentException("A preset needs a title, a machine and its content");
            var created = new List<object>();
            // One connection serves every insert. Each insert returns its stored columns, which
            // Shape turns into the same form a read gives.
            using (var db = new ApplicationDbContext())
                foreach (var model in list)
                    created.Add(Shape(await db.Database.Connection.QuerySingleAsync<Row>(
                        "INSERT INTO \"Presets\" (\"Title\", \"MachinePhysicalAddress\", \"Preset\") VALUES (@Title, @MachinePhysicalAddress, @Preset) RETURNING " + Columns,
                        new { model.Title, model.MachinePhysicalAddress, Preset = JsonConvert.SerializeObject((Preset)model.Preset) })));
            return created;
        }

        public async Task<object> GetPresetById(int id)
        {
            // The throw sits inside the argument, so Shape never receives null.
            using (var db = new ApplicationDbContext())
                return Shape(await db.Database.Connection.QueryFirstOrDefaultAsync<Row>("SELECT " + Columns + " FROM \"Presets\" WHERE \"Id\" = @id", new { id })
                    ?? throw new RecordNotFoundException($"Preset {id} was not found"));
        }

        public async Task<object> GetPresetsByMachine(string physicalAddress)
        {
            // Ordered by Id, so presets come back in the order they were stored; an address with
            // no presets gives an empty list.
            using (var db = new ApplicationDbContext())
                return (await db.Database.Connection.QueryAsync<Row>(
                    "SELECT " + Columns + " FROM \"Presets\" WHERE \"MachinePhysicalAddress\" = @physicalAddress ORDER BY \"Id\"", new { physicalAddress })).Select(Shape).ToList();
        }

        public async Task DeletePresetByIdAsync(int id)
        {
            // A DELETE that matches no row does not fail, so a zero affected-row count is how a
            // missing id is detected.
            using (var db = new ApplicationDbContext())
                if (await db.Database.Connection.ExecuteAsync("DELETE FROM \"Presets\" WHERE \"Id\" = @id", new { id }) == 0)
                    throw new RecordNotFoundException($"Preset {id} was not found");
        }

        public async Task UpdatePresetTitleAsync(int id, string title)
        {
            // As with delete, an update that matches no row reports zero rows, which is turned
            // into the not-found error.
            using (var db = new ApplicationDbContext())
                if (await db.Database.Connection.ExecuteAsync("UPDATE \"Presets\" SET \"Title\" = @title WHERE \"Id\" = @id", new { id, title }) == 0)
                    throw new RecordNotFoundException($"Preset {id} was not found");
        }

        /// <summary>
        /// Only Preset is deserialized here; a stored value that is not valid JSON makes the read
        /// throw.
        /// </summary>
        private static object Shape(Row row) => new { row.Id, row.Title, row.MachinePhysicalAddress, Preset = JsonConvert.DeserializeObject<PresetViewModel>(row.Preset) };

        /// <summary>
        /// Mirrors Columns, with Preset kept as the raw JSON text.
        /// </summary>
        private class Row
        {
            public int Id { get; set; }
            public string Title { get; set; }
            public string MachinePhysicalAddress { get; set; }
            public string Preset { get; set; }
        }
    }
}
