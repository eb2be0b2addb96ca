/*
 * Creates a new SQLite file for each test, applies the migrations to it, and then acts as the
 * context factory for that file. Every context it hands out shares one set of options.
 */
using Landanix.Plugin.Models;
using Microsoft.EntityFrameworkCore;

namespace Landanix.Plugin.Tests;

/// <summary>
/// A fresh SQLite file per test, migrated as the program migrates its own.
/// </summary>
internal sealed class TestDatabase : IDbContextFactory<DatabaseContext>
{
    private readonly DbContextOptions<DatabaseContext> options;

    /// <summary>
    /// With pooling off, disposing a context closes its connection and does not leave the file held
    /// open in a pool.
    /// </summary>
    private TestDatabase(string path) =>
        options = new DbContextOptionsBuilder<DatabaseContext>().UseSqlite($"Data Source={path};Pooling=False").Options;

    public static async Task<TestDatabase> CreateAsync()
    {
        // The "N" format gives 32 hex digits with no hyphens, so each call names a distinct file
        // in the temp folder.
        var database = new TestDatabase(Path.Combine(Path.GetTempPath(), $"landanix-{Guid.NewGuid():N}.db"));
        // The migration context is disposed before the database is returned, so it holds no open
        // connection.
        await using var context = database.CreateDbContext();
        await context.Database.MigrateAsync();
        return database;
    }

    public DatabaseContext CreateDbContext() => new(options);
}
