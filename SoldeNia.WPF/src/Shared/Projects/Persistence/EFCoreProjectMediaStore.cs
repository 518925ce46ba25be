/*
 * Stores image and video records for a project in SQLite, with one short-lived context per call.
 * Writes take a process-wide semaphore shared by every instance, so only one of them saves at a
 * time; these are adding images and videos and updating a video's duration. Each write retries up
 * to three times when SQLite reports busy or locked. Reads take no lock, use no tracking and order
 * by creation time, and GetImageAtTimeAsync picks the image nearest a given moment on one channel.
 * Creation times are kept as UTC and turned back into zero-offset DateTimeOffset values on read.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using System.Threading;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.EventLogs;

namespace SoldeNia.WPF.Shared.Projects.Persistence;

public sealed class EfCoreProjectMediaStore : IProjectMediaStore
{
    /// <summary>
    /// The field is static, so the one-at-a-time rule holds across every EfCoreProjectMediaStore in
    /// the process, not per instance.
    /// </summary>
    private static readonly SemaphoreSlim WriteLock = new(1, 1);
    private readonly IDbContextFactory<ReviewStudioDbContext> dbContextFactory;

    public EfCoreProjectMediaStore(IDbContextFactory<ReviewStudioDbContext> dbContextFactory)
    {
        this.dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
    }

    public async Task AddImageAsync(ImageInfo image, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);
        // The wait honours cancellation. The lock is taken before the try, so the Release in
        // finally only runs once the lock is held.
        await WriteLock.WaitAsync(cancellationToken);
        try
        {
            await using ReviewStudioDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
            // The record is added once, and each retry saves the same tracked entity again.
            db.Images.Add(ToEntity(image));

            // Codes 5 and 6 are SQLITE_BUSY and SQLITE_LOCKED, and each failure waits 25 ms before
            // the next attempt. After three failures the event log gets an entry and the method
            // returns normally.
            for (var attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    await db.SaveChangesAsync(cancellationToken);
                    return;
                }
                catch (DbUpdateException ex) when (ex.InnerException is SqliteException sqliteEx &&
                    (sqliteEx.SqliteErrorCode == 5 || sqliteEx.SqliteErrorCode == 6))
                {
                    await Task.Delay(25, cancellationToken);
                }
            }
            EventLogService.WriteEntry($"Database MediaStore.{nameof(AddImageAsync)}({image.Path}) failed. Database locked.");
        }
        finally
        {
            WriteLock.Release();
        }
    }

    public async Task AddVideoAsync(VideoInfo video, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(video);
        await WriteLock.WaitAsync(cancellationToken);
        try
        {
            await using ReviewStudioDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
            db.Videos.Add(ToEntity(video));

            // This is the same retry as in AddImageAsync: three attempts 25 ms apart, then a log
            // entry and a normal return.
            for (var attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    await db.SaveChangesAsync(cancellationToken);
                    return;
                }
                catch (DbUpdateException ex) when (ex.InnerException is SqliteException sqliteEx &&
                    (sqliteEx.SqliteErrorCode == 5 || sqliteEx.SqliteErrorCode == 6))
                {
                    await Task.Delay(25, cancellationToken);
                }
            }
            EventLogService.WriteEntry($"Database MediaStore.{nameof(AddVideoAsync)}({video.Path}) failed. Database locked.");
        }
        finally
        {
            WriteLock.Release();
        }
    }

    public async Task<ImageInfo?> GetFirstImageAsync(CancellationToken cancellationToken = default)
    {
        await using ReviewStudioDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // The earliest creation time wins, and the result is null when there are no images.
        ImageInfoEntity? entity = await db.Images
            .AsNoTracking()
            .OrderBy(x => x.CreatedUtc)
            .FirstOrDefaultAsync(cancellationToken);

        return entity is null ? null : ToModel(entity);
    }

    public async Task<VideoInfo?> GetFirstVideoAsync(CancellationToken cancellationToken = default)
    {
        await using ReviewStudioDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Returns the earliest stored video, or null when there is none.
        VideoInfoEntity? entity = await db.Videos
            .AsNoTracking()
            .OrderBy(x => x.CreatedUtc)
            .FirstOrDefaultAsync(cancellationToken);

        return entity is null ? null : ToModel(entity);
    }

    public async Task<IReadOnlyList<ImageInfo>> GetImagesAsync(
        CancellationToken cancellationToken = default)
    {
        await using ReviewStudioDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        List<ImageInfoEntity> entities = await db.Images
            .AsNoTracking()
            .OrderBy(x => x.CreatedUtc)
            .ToListAsync(cancellationToken);

        return entities.Select(ToModel).ToList();
    }

    public async Task<ImageInfo?> GetImageAtTimeAsync(
        DateTimeOffset dateTimeOffset,
        int channel,
        TimeSpan tolerance,
        CancellationToken cancellationToken = default)
    {
        // Builds an inclusive window around the target in UTC. For 10:00:00 with a 2 s tolerance
        // it spans 09:59:58 to 10:00:02. A negative tolerance makes the start exceed the end, so
        // nothing matches.
        var startUtc = dateTimeOffset.UtcDateTime.Add(-tolerance);
        var endUtc = dateTimeOffset.UtcDateTime.Add(tolerance);

        await using ReviewStudioDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // The time window and the channel are filtered in the database, so only the candidates are
        // loaded.
        List<ImageInfoEntity> candidates = await db.Images
            .AsNoTracking()
            .Where(x => x.CreatedUtc >= startUtc && x.CreatedUtc <= endUtc && x.ChannelNumber == channel)
            .OrderBy(x => x.CreatedUtc)
            .ToListAsync(cancellationToken);

        // The closest image by absolute tick difference wins. Images at 09:59:59 and 10:00:01.5
        // are 1 s and 1.5 s away, so the first is chosen. OrderBy is stable and the candidates
        // arrive sorted by time, so on a tie the earlier image wins.
        ImageInfoEntity? best = candidates
            .OrderBy(x => Math.Abs((x.CreatedUtc - dateTimeOffset.UtcDateTime).Ticks))
            .FirstOrDefault();

        return best is null ? null : ToModel(best);
    }

    public async Task<IReadOnlyList<VideoInfo>> GetVideosAsync(
        CancellationToken cancellationToken = default)
    {
        await using ReviewStudioDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        List<VideoInfoEntity> entities = await db.Videos
            .AsNoTracking()
            .OrderBy(x => x.CreatedUtc)
            .ToListAsync(cancellationToken);

        return entities.Select(ToModel).ToList();
    }

    public async Task UpdateVideoAsync(VideoInfo video, CancellationToken cancellationToken = default)
    {
        await using ReviewStudioDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken);

        // This query is tracked so that the duration change is detected on save. Matching happens
        // in memory on path, channel and session, and the first match is taken.
        var entities = await db.Videos
            .ToListAsync(cancellationToken);

        VideoInfoEntity? entity = entities.FirstOrDefault(x =>
            x.Path == video.Path &&
            x.ChannelNumber == video.ChannelNumber &&
            x.SessionId == video.SessionId);

        // When no video matches, nothing is written and no log entry is made.
        if (entity is not null)
        {
            // Only the save is under the lock; the read above runs without it.
            await WriteLock.WaitAsync(cancellationToken);
            try
            {
                // Only the duration changes, and the other stored fields keep their values.
                entity.DurationTicks = video.Duration.Ticks;

                for (var attempt = 1; attempt <= 3; attempt++)
                {
                    try
                    {
                        await db.SaveChangesAsync(cancellationToken);
                        return;
                    }
                    catch (DbUpdateException ex) when (ex.InnerException is SqliteException sqliteEx &&
                        (sqliteEx.SqliteErrorCode == 5 || sqliteEx.SqliteErrorCode == 6))
                    {
                        await Task.Delay(25, cancellationToken);
                    }
                }
                EventLogService.WriteEntry($"Database MediaStore.{nameof(UpdateVideoAsync)}({video.Path}) failed. Database locked.");
            }
            finally
            {
                WriteLock.Release();
            }
        }
    }

    /// <summary>
    /// Created is normalised by UtcDateTime, so 12:00 at +02:00 is stored as 10:00. The Id is left
    /// unset for the database to assign.
    /// </summary>
    private static ImageInfoEntity ToEntity(ImageInfo image)
    {
        return new ImageInfoEntity
        {
            ChannelNumber = image.ChannelNumber,
            CreatedUtc = image.Created.UtcDateTime,
            Path = image.Path
        };
    }

    /// <summary>
    /// The duration is stored as a tick count and restored with TimeSpan.FromTicks.
    /// </summary>
    private static VideoInfoEntity ToEntity(VideoInfo video)
    {
        return new VideoInfoEntity
        {
            ChannelNumber = video.ChannelNumber,
            CreatedUtc = video.Created.UtcDateTime,
            DurationTicks = video.Duration.Ticks,
            Path = video.Path,
            SessionId = video.SessionId
        };
    }

    private static ImageInfo ToModel(ImageInfoEntity entity)
    {
        // Marks the stored value as UTC. With an Unspecified kind, the DateTimeOffset constructor
        // would read the value as local time and give it the local offset.
        var utcValue = DateTime.SpecifyKind(entity.CreatedUtc, DateTimeKind.Utc);

        return new ImageInfo
        {
            ChannelNumber = entity.ChannelNumber,
            Created = new DateTimeOffset(utcValue),
            Path = entity.Path
        };
    }

    private static VideoInfo ToModel(VideoInfoEntity entity)
    {
        // Applies the same UTC marking as for images, so Created always carries a zero offset.
        var utcValue = DateTime.SpecifyKind(entity.CreatedUtc, DateTimeKind.Utc);

        return new VideoInfo
        {
            ChannelNumber = entity.ChannelNumber,
            Created = new DateTimeOffset(utcValue),
            Duration = TimeSpan.FromTicks(entity.DurationTicks),
            Path = entity.Path,
            SessionId = entity.SessionId
        };
    }
}
