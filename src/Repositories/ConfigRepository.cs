/*
 * Reads, updates and inserts Config rows, each call using a short-lived database context made by
 * the injected factory. Each method opens its own context, does one lookup or write, and disposes
 * the context before returning, so calls share no tracked state. The write methods return a
 * boolean: false when the Config set is null, when an update targets a missing Id, or when
 * SaveChangesAsync reports zero affected rows.
 */
using Microsoft.EntityFrameworkCore;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Models;
using Landanix.Plugin.Repositories.Util;

namespace Landanix.Plugin.Repositories
{
    public class ConfigRepository : IConfigRepository
    {
        private readonly IDbContextFactory<DatabaseContext> databaseContextFactory;

        public ConfigRepository(IDbContextFactory<DatabaseContext> databaseContextFactory)
        {
            this.databaseContextFactory = databaseContextFactory;
        }

        public async Task<Config> GetConfigEntityFromIdAsync(long id)
        {
            // FindAsync looks up by primary key and yields null when no row has this id; the
            // context is disposed on return, so the caller gets an entity that no context is
            // tracking.
            await using DatabaseContext context = databaseContextFactory.CreateDbContext();
            return await context.Config.FindAsync(id);
        }

        public async Task<bool> UpdateConfigAsync(Config config)
        {
            await using DatabaseContext context = databaseContextFactory.CreateDbContext();

            if (DatabaseHelper.IsNull(context.Config))
            {
                return false;
            }

            Config databaseConfig = await context.Config.FindAsync(config.Id);
            if (databaseConfig == null)
            {
                return false;
            }

            // Only these seven fields are copied onto the tracked row; its Id and any other
            // columns keep their stored values.
            databaseConfig.AuthHeaderValue = config.AuthHeaderValue;
            databaseConfig.BackupEnabled = config.BackupEnabled;
            databaseConfig.DestinationServerName = config.DestinationServerName;
            databaseConfig.HttpsCertificate = config.HttpsCertificate;
            databaseConfig.ScheduleId = config.ScheduleId;
            databaseConfig.RemoteServerUri = config.RemoteServerUri;
            databaseConfig.InCarComponentInstalled = config.InCarComponentInstalled;

            context.Config?.Update(databaseConfig);

            int records = await context.SaveChangesAsync();
            return records > 0;
        }

        public async Task<bool> AddConfigAsync(Config config)
        {
            await using DatabaseContext context = databaseContextFactory.CreateDbContext();

            if (DatabaseHelper.IsNull(context.Config))
            {
                return false;
            }

            await context.Config.AddAsync(config);

            int records = await context.SaveChangesAsync();

            return records > 0;
        }
    }
}
