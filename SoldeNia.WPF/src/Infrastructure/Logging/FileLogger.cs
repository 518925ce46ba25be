/*
 * The base file ILogger: appends each text as one line to the given file, or to its default file,
 * one write at a time.
 */
using System.IO;

namespace SoldeNia.WPF.Infrastructure.Logging;

public class FileLogger(FileInfo defaultFile) : ILogger
{
    private readonly SemaphoreSlim writeLock = new(1, 1);

    public Task LogAsync(string data) => LogAsync(data, defaultFile);

    public async Task LogAsync(string data, FileInfo file)
    {
        await writeLock.WaitAsync();
        try
        {
            await File.AppendAllTextAsync(file.FullName, data + Environment.NewLine);
        }
        finally
        {
            writeLock.Release();
        }
    }
}
