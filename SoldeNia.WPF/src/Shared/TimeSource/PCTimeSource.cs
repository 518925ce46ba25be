/*
 * Supplies the machine's local clock as a time source. While subscribed to
 * SystemEvents.TimeChanged, it clears TimeZoneInfo's cached data so that later local conversions
 * see new clock or zone settings.
 */
using Microsoft.Win32;

namespace SoldeNia.WPF.Shared.TimeSource;

public class PCTimeSource : ITimeSourceService, IDisposable
{
    private bool isDisposed;

    public PCTimeSource()
    {
        SystemEvents.TimeChanged += SystemEvents_TimeChanged;
    }

    public void Dispose()
    {
        // The flag makes repeated Dispose calls a no-op, so the static event is unhooked once.
        if (isDisposed)
        {
            return;
        }

        SystemEvents.TimeChanged -= SystemEvents_TimeChanged;
        isDisposed = true;
        GC.SuppressFinalize(this);
    }

    public DateTimeOffset Now()
    {
        return DateTimeOffset.Now;
    }

    public override string ToString()
    {
        return "PC Time";
    }

    private void SystemEvents_TimeChanged(object? sender, EventArgs e)
    {
        TimeZoneInfo.ClearCachedData();
    }
}
