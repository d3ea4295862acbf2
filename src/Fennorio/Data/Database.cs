/*
 * Reads and writes per-user settings rows through the SQLite connection and hands planning-state
 * snapshots to _stateService. Loading creates a default row on first use. It fills a blank quest
 * server URL and saves it, and zeroes LastForecastSeconds when the user's planning state is
 * incomplete. Saving mirrors a few fields into Preferences, but only for the user whose name is
 * held in SecureStorage, and then upserts the row.
 */
using Fennorio.Models;
using SQLite;

namespace Fennorio.Data
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Returns settings for given username. If no user exists, creates default settings row, then loads it.
        /// </summary>
        public async Task<SettingsModel> LoadSettingsAsync(string username)
        {
            try
            {
                SettingsModel? settings = await conn.Table<SettingsModel>()
                    .Where(x => x.Username == username)
                    .FirstOrDefaultAsync();

                if (settings is null)
                {
                    settings = new SettingsModel { Username = username };
                    await conn.InsertAsync(settings);
                    // Reads the row back after inserting so the caller gets the stored row;
                    // FirstAsync throws if the insert left no matching row.
                    settings = await conn.Table<SettingsModel>()
                        .Where(x => x.Username == username)
                        .FirstAsync();
                }

                if (string.IsNullOrWhiteSpace(settings.QuestServerUrl))
                {
                    // A non-blank legacy URL wins over the built-in default.
                    settings.QuestServerUrl = string.IsNullOrWhiteSpace(_legacyOracleUrl)
                        ? _defaultQuestServerUrl
                        : _legacyOracleUrl;
                    // Going through SaveSettingsAsync also refreshes the Preferences mirror when
                    // this is the signed-in user.
                    await SaveSettingsAsync(settings);
                }

                var state = await LoadStateAsync(settings.Username);
                // This reset changes only the returned object and is not saved.
                if (!state.IsComplete) settings.LastForecastSeconds = 0;

                return settings;
            }
            catch (SQLite.SQLiteException ex) when (ex.Message.Contains("no such column"))
            {
                // An older table schema yields an unsaved default object, and no row is inserted;
                // other SQLite errors propagate.
                return new SettingsModel { Username = username };   
            }
        }

        /// <summary>
        /// Upserts settings row
        /// </summary>
        public async Task SaveSettingsAsync(SettingsModel settings)
        {
            // A missing stored username becomes empty, so it matches only an empty settings
            // username.
            string currentUser = await SecureStorage.GetAsync("Username") ?? string.Empty;
            if (currentUser == settings.Username)
            {
                Preferences.Default.Set("LegacyQuestServerUrl", settings.QuestServerUrl ?? string.Empty);
                // The "SB" fallback applies only to the mirrored preference; the saved row keeps
                // its null.
                Preferences.Default.Set("LegacyOutletCode", settings.OutletCode ?? "SB");
                Preferences.Default.Set("LegacyPrinter", settings.Printer ?? string.Empty);
                Preferences.Default.Set("LegacyEmployee", settings.Employee ?? string.Empty);
            }
            // This replaces any existing row that has the same primary key.
            await conn.InsertOrReplaceAsync(settings);
        }

        /// <summary>
        /// Save state snapshot
        /// </summary>
        public Task SaveStateAsync(PlanningState state) => _stateService.SaveAsync(state);

        /// <summary>
        /// Load state snapshot; creates default if none exists.
        /// </summary>
        public Task<PlanningState> LoadStateAsync(string username) => _stateService.LoadAsync(username);
    }
}
