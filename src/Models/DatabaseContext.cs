using System.IO;
using Microsoft.EntityFrameworkCore;
using Landanix.Plugin.Common;
using Landanix.Plugin.Common.JsonObjects;

namespace Landanix.Plugin.Models;

/// <summary>
/// The plug-in's SQLite database at DatabaseDataFilePath, unless the options name another.
/// </summary>
public class DatabaseContext : DbContext
{
    public DatabaseContext(DbContextOptions<DatabaseContext> options) : base(options)
    {
    }

    public DbSet<Config> Config { get; set; }

    public DbSet<RecordedMediaEntity> RecordedMedia { get; set; }

    public DbSet<CameraEntity> Cameras { get; set; }

    public DbSet<BookmarkEntity> Bookmarks { get; set; }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        if (!optionsBuilder.IsConfigured)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StringConstants.DatabaseDataFilePath)!);
            optionsBuilder.UseSqlite($"Data Source={StringConstants.DatabaseDataFilePath}");
        }
    }
}
