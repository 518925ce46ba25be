/*
 * Timing helpers: a one-shot fallback timeout, a timer rearm and a retry loop for sharing
 * violations.
 */
using System;
using System.Timers;
using System.Threading.Tasks;
using System.IO;
using System.Diagnostics;
using Timer = System.Timers.Timer;

namespace SoldeNia.WPF.Infrastructure.Settings;

public static class Timers
{
    public static Timer CreateTimeout<T>(TaskCompletionSource<T> tcs, TimeSpan span, T defaultValue = default)
    {
        // AutoReset false makes Elapsed fire once per Start, on a thread-pool thread. If tcs
        // already has a result, TrySetResult leaves it unchanged.
        var timer = new Timer(span.TotalMilliseconds) { AutoReset = false };

        timer.Elapsed += (s, e) =>
        {
            // Complete with default if still waiting
            tcs.TrySetResult(defaultValue);

            // Reset for next cycle
            tcs = new TaskCompletionSource<T>(defaultValue);
        };

        timer.Start();
        return timer;
    }

    // Helper to restart timer
    public static void Restart(this System.Timers.Timer timer)
    {
        // Start alone does not reset a running timer's countdown, so the timer is stopped first to
        // begin a full interval.
        if (timer.Enabled)
        {
            timer.Stop();
        }
        timer.Start();
    }

    public static void RetryWithTimeout(Action action, TimeSpan timeout)
    {
        var sw = Stopwatch.StartNew();

        // Retries immediately. A zero or negative timeout throws TimeoutException without calling
        // action, and any other exception propagates on its first occurrence.
        while (sw.Elapsed < timeout)
        {
            try
            {
                action();
                return; // success
            }
            catch (IOException ex) when (ex.HResult == unchecked((int)0x80070020))
            {
                // sharing violation → retry
            }
        }

        throw new TimeoutException("Failed to perform action within allotted time.");
    }
}
