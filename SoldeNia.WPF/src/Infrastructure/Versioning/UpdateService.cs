/*
 * Asks a download server for the newest build of this product, compares it with the running
 * version, and opens the download link in the browser. The running version is parsed once in the
 * constructor, and unparsable text throws there. SetEnvironment chooses the container suffix every
 * request uses. The date-based GetLatestVersionAsync fetches the getlinktolatest text up to an end
 * date and pulls a version out of it; IsUpdateAvailableAsync and DownloadUpdateAsync compare that
 * result with the running version. IsChecking, raised through MVVM Light's Set, disables both
 * download commands while a download runs. GetLatestVersion separately picks the newest installer
 * among local files.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Helpers;
using SoldeNia.WPF.Shared.Toasts;

namespace SoldeNia.WPF.Infrastructure.Versioning;

public class UpdateService : ObservableObject
{
    private const string VersionFullPattern = @"(\d+)\.(\d+)\.(\d+)(?:\.(\d+))?(?:-(\w+))?";

    private const string VersionNumberPattern = @"(\d+)\.(\d+)\.(\d+)(?:\.(\d+))?";
    public const string DefaultAddress = "https://downloads.example";
    /// <summary>
    /// Production leaves the container name without a suffix until SetEnvironment changes it.
    /// </summary>
    private SoldeNia.WPF.Infrastructure.Communication.DeploymentEnvironments environment = DeploymentEnvironments.Production;
    private readonly Uri restAddress = new Uri(DefaultAddress);
    private readonly IToasterService toaster;
    private readonly SoldeNiaVersion version;
    private readonly string container;

    private RelayCommand downloadUpdateCmd;
    private RelayCommand<DateTime> downloadUpdateEndDateCmd;
    private bool isChecking;


    public UpdateService(string container, string version, IToasterService toaster, Uri? restAddress = null)
    {
        // An explicit address replaces DefaultAddress from the field initializer.
        this.restAddress = restAddress ?? this.restAddress;
        // TryParse fails for null, empty or non-matching text, such as "1.2" with no third number,
        // and construction then throws.
        if (!SoldeNiaVersion.TryParse(version, out this.version))
            throw new ArgumentException("Invalid version: " + version);
        this.container = container;
        this.toaster = toaster;
    }

    public UpdateService(string container, IVersionService versionService, IToasterService toaster, Uri? restAddress = null)
    {
        this.restAddress = restAddress ?? this.restAddress;
        if (!SoldeNiaVersion.TryParse(versionService.Version, out version))
            throw new ArgumentException("Invalid version: " + versionService.Version);
        this.container = container;
        this.toaster = toaster;
    }

    /// <summary>
    /// Created on first use and reused afterwards. It can run only while IsChecking is false.
    /// </summary>
    public RelayCommand DownloadUpdateCmd =>
        downloadUpdateCmd ?? (downloadUpdateCmd = new RelayCommand(async () => { await DownloadUpdateAsync(); }, () => !IsChecking));

    /// <summary>
    /// The command parameter is the end date passed to the date-based lookup.
    /// </summary>
    public RelayCommand<DateTime> DownloadUpdateEndDateCmd =>
        downloadUpdateEndDateCmd ?? (downloadUpdateEndDateCmd = new RelayCommand<DateTime>(async x => { await DownloadUpdateAsync(x); }, _ => !IsChecking));

    // The container the calls use: the product's, with the environment's suffix.
    private string Container => environment switch
    {
        DeploymentEnvironments.Dev => container + "-develop",
        DeploymentEnvironments.ReleaseCandidate => container + "-release",
        _ => container
    };

    public bool IsChecking
    {
        get => isChecking;
        private set => Set(ref isChecking, value);
    }

    public static FileInfo GetLatestVersion(IEnumerable<FileInfo> files)
    {
        var latest = files.FirstOrDefault();
        if (latest is null)
            return new FileInfo(string.Empty);
        // Each name is compared with the current favourite, and a name with an equal version also
        // takes its place.
        foreach (var file in files)
            if (IsLaterThan(file.Name, latest.Name))
                latest = file;

        MatchVersionNumber(latest.Name, VersionNumberPattern, out var success);

        // If the winner's name has no three-part number, the versions could not be compared, so
        // the file with the newest creation time is used instead.
        if (success == false)
            latest = files.OrderByDescending(b => b.CreationTime).FirstOrDefault();
        return latest ?? new FileInfo(string.Empty);
    }

    public async Task<SoldeNiaVersion?> GetLatestVersionAsync(DateTime enddate)
    {
        // DateTimeOffset treats an unspecified or local DateTime as local time before it is turned
        // into Unix seconds.
        var endepoch = new DateTimeOffset(enddate).ToUnixTimeSeconds();
        using var http = new HttpClient { BaseAddress = this.restAddress };
        try
        {
            var response = await http.GetAsync($"/api/v2/getlinktolatest/{Container}/{endepoch}");
            if (!response.IsSuccessStatusCode) return null;
            // Only the first version-like text in the body counts, so a plain download link is
            // enough.
            var match = MatchVersionNumber(await response.Content.ReadAsStringAsync(), VersionFullPattern, out _);
            return !match.Success ? null : SoldeNiaVersion.TryParse(match.Value, out var v) ? v : null;
        }
        catch (Exception)
        {
            // Network and parse errors are reported with the server address and return null, the
            // same result as a failed status.
            VersionCheckFailed?.Invoke(this, restAddress.ToString());
            return null;
        }
    }

    public async Task<SoldeNiaVersion?> GetLatestVersionAsync(SoldeNiaVersion maximumVersion)
    {
        var maxVersionStr =
            $"{maximumVersion.Major}.{maximumVersion.Minor}.{maximumVersion.Revision}.{maximumVersion.Build}";
        using var http = new HttpClient { BaseAddress = this.restAddress };
        var response = await http.GetAsync("/api/v2/getlinktolatestmax/" + Container + "/" + maxVersionStr);
        if (!response.IsSuccessStatusCode) return null;
        var match = MatchVersionNumber(await response.Content.ReadAsStringAsync(), VersionFullPattern, out _);
        return !match.Success ? null : SoldeNiaVersion.TryParse(match.Value, out var v) ? v : null;
    }

    public async Task<SoldeNiaVersion?> GetLatestVersionAsync()
    {
        // Subtracting a year keeps the DateTimeOffset conversion in range. DateTime.MaxValue
        // itself overflows when converted under a local offset west of UTC.
        var end = DateTime.MaxValue - TimeSpan.FromDays(365);
        return await GetLatestVersionAsync(end);
    }

    public async Task<bool?> IsUpdateAvailableAsync(DateTime enddate)
    {
        using var http = new HttpClient { BaseAddress = this.restAddress };
        try
        {
            var latest = await GetLatestVersionAsync(enddate);
            // No build, a failed status or a failed request all count as no update.
            if (latest == null)
                return false;
            // The ordering compares environment first, so a running build in a higher-valued
            // environment reports no update even when the server's numbers are newer.
            return !(version >= latest);
        }
        catch (HttpRequestException ex)
        {
            if (ex is null || !ex.StatusCode.HasValue) return null;
            if (ex.StatusCode.Value == HttpStatusCode.NoContent) return false;
            return null;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    public async Task<bool?> IsUpdateAvailableAsync()
    {
        var end = DateTime.MaxValue - TimeSpan.FromDays(365);
        return await IsUpdateAvailableAsync(end);
    }

    // The form MainWindow calls: true only when the server names a newer build.
    public async Task<bool> HasUpdateAsync()
        => await IsUpdateAvailableAsync() == true;

    /// <summary>
    /// Takes effect on the next request, through Container.
    /// </summary>
    public void SetEnvironment(DeploymentEnvironments env)
        => environment = env;

    private static bool IsLaterThan(string installer1, string installer2)
    {
        // A full parse is tried first, so the environment takes part in the order. Names with a
        // prefix or extension, such as "Setup-1.2.3.exe", fail the anchored parse and fall back to
        // the bare number match.
        var v1Exists = SoldeNiaVersion.TryParse(installer1, out var v1);
        var v2Exists = SoldeNiaVersion.TryParse(installer2, out var v2);
        if (v1Exists && v2Exists) return v1 > v2;

        var match1 = MatchVersionNumber(installer1, VersionNumberPattern, out _);
        var match2 = MatchVersionNumber(installer2, VersionNumberPattern, out _);
        return IsLaterThan(match1, match2);
    }

    private static bool IsLaterThan(Match match1, Match match2)
    {
        // Groups are compared in order. A missing fourth number on the first name loses to one
        // present on the second, while a missing one on the second is skipped. Equal versions
        // return true, so ties replace the current favourite.
        if (!match1.Success || !match2.Success) return false;
        for (var g = 1; g <= 4; ++g)
        {
            if (!int.TryParse(match1.Groups[g].Value, out var v1))
            {
                if (!string.IsNullOrEmpty(match2.Groups[g].Value)) return false;

                continue;
            }

            if (!int.TryParse(match2.Groups[g].Value, out var v2)) continue;
            if (v1 > v2) return true;
            if (v1 < v2) return false;
        }

        return true;
    }

    /// <summary>
    /// Raised with the server address when the date-based lookup throws.
    /// </summary>
    public event EventHandler<string> VersionCheckFailed;

    private static Match MatchVersionNumber(string filename, string pattern, out bool success)
    {
        // The pattern is unanchored, so the first version-like text anywhere in the input is used.
        var match = Regex.Match(filename, pattern);
        success = match.Success;
        return match;
    }

    private async Task DownloadUpdateAsync(DateTime enddate)
    {
        // Shown before the check for every beta build, whatever the server returns.
        if (version.Environment == SoldeNia.WPF.Infrastructure.Communication.DeploymentEnvironments.Beta)
            toaster.ShowWarning(
                "Beta versions are sometimes built with specific features for specific clients. Updating may result in a version that has a different feature set than " +
                "required for your use case. Make sure you really want to update before you install this version.");

        // Disables both commands; each return below sets it back to false first.
        IsChecking = true;
        using var http = new HttpClient { BaseAddress = restAddress };
        {
            // Stays true if the comparison throws, so a failed check ends with the no-updates
            // warning.
            var isLatest = true;

            try
            {
                var latest = await GetLatestVersionAsync(enddate);
                if (latest == null)
                {
                    IsChecking = false;
                    return;
                }
                isLatest = version >= latest;
            }
            catch
            {
                //do nothing
            }

            if (isLatest)
            {
                toaster.ShowWarning("There are no updates available.");
                IsChecking = false;
                return;
            }

            // The response body is opened as a URL exactly as received. Any failure is caught here
            // and leaves the browser unopened.
            try
            {
                // The link is to the newest build out by the end date, the one compared above.
                SystemCommandHelper.OpenUrlInBrowser(
                    await (await http.GetAsync($"/api/v2/getlinktolatest/{Container}/{new DateTimeOffset(enddate).ToUnixTimeSeconds()}")).Content.ReadAsStringAsync());
            }
            catch
            {
                //do nothing
            }

            IsChecking = false;
        }
    }

    public async Task DownloadUpdateAsync()
    {
        // Uses the same end date as the other parameterless overloads, so all of them look at the
        // same newest build.
        var end = DateTime.MaxValue - TimeSpan.FromDays(365);
        await DownloadUpdateAsync(end);
    }
}
