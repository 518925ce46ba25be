using System.Globalization;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Helpers;

namespace SoldeNia.WPF.Infrastructure.Versioning;

public class SoldeNiaVersion: IEquatable<SoldeNiaVersion>, IComparable<SoldeNiaVersion>
{
    /// <summary>
    /// Groups 1 to 3 are major, minor and revision, group 4 is an optional fourth number used as
    /// Build, group 5 is the prerelease after "-", and group 6 is the metadata after "+". Leading
    /// zeros are rejected, so "1.02.3" fails.
    /// </summary>
    private const string Pattern =
        "^(0|[1-9]\\d*)\\.(0|[1-9]\\d*)\\.(0|[1-9]\\d*)(?:\\.(0|[1-9]\\d*))?(?:-((?:0|[1-9]\\d*|\\d*[a-zA-Z-][0-9a-zA-Z-]*)(?:\\.(?:0|[1-9]\\d*|\\d*[a-zA-Z-][0-9a-zA-Z-]*))*))?(?:\\+([0-9a-zA-Z-]+(?:\\.(\\d+))*))?$";

    /// <summary>
    /// Result of every failed TryParse, so a caller that ignores the return value sees 0.0.0-dev.
    /// </summary>
    private static readonly SoldeNiaVersion Default =
        new(0, 0, 0, DeploymentEnvironments.Dev);

    /// <summary>
    ///     Official JSON constructor.
    /// </summary>
    [JsonConstructor]
    public SoldeNiaVersion(int major, int minor, int revision, int build,
        DeploymentEnvironments environment, int candidate = 0)
    {
        Major = major;
        Minor = minor;
        Revision = revision;
        Build = build;
        Environment = environment;
        Candidate = candidate;
    }

    /// <summary>
    ///     Convenience constructor – build is defaulted to 0.
    /// </summary>
    public SoldeNiaVersion(int major, int minor, int revision,
        DeploymentEnvironments environment, int candidate = 0)
    {
        Major = major;
        Minor = minor;
        Revision = revision;
        Environment = environment;
        Candidate = candidate;
    }

    /// <summary>
    ///     Construct from an existing System.Version.
    /// </summary>
    public SoldeNiaVersion(Version baseVersion, DeploymentEnvironments environment, int candidate = 0)
    {
        Major = baseVersion.Major;
        Minor = baseVersion.Minor;
        // System.Version reports an unset build as -1, which becomes 0 here. Version.Build maps to
        // Revision, and Version.Revision is dropped.
        Revision = Math.Max(0, baseVersion.Build);
        Environment = environment;
        Candidate = candidate;
    }

    /// <summary>
    ///     Construct from a parsed semantic‑version string.
    /// </summary>
    public SoldeNiaVersion(SemanticVersion semver)
    {
        Major = semver.Major;
        Minor = semver.Minor;
        Revision = semver.Revision;
        Environment = ParseEnvironment(semver.Prerelease);

        // Case-sensitive and unanchored, so a prerelease of "rc.3" gives candidate 3. Without a
        // match, Candidate stays 0.
        var m = Regex.Match(semver.Prerelease, @"rc\.(\d+)");
        if (m.Success) Candidate = Convert.ToInt32(m.Groups[1].Value, CultureInfo.InvariantCulture);
    }

    public int Build { get; }
    public int Candidate { get; }
    public DeploymentEnvironments Environment { get; }
    public int Major { get; }
    public int Minor { get; }
    public int Revision { get; }

    /// <summary>
    /// Three-part System.Version built from the numbers, without Build.
    /// </summary>
    private Version baseVersion => new(Major, Minor, Revision);

    public static bool operator !=(SoldeNiaVersion v1, SoldeNiaVersion v2)
    {
        if (ReferenceEquals(v1, null) && ReferenceEquals(v2, null)) return false;
        if (ReferenceEquals(v1, null) || ReferenceEquals(v2, null)) return true;
        return !v1.Equals(v2);
    }

    public static bool operator <(SoldeNiaVersion v1, SoldeNiaVersion v2)
    {
        // A null left side counts as smaller, so null < v and null < null are both true, while v <
        // null is false.
        return ReferenceEquals(v1, null) || !ReferenceEquals(v2, null) && v1.CompareTo(v2) < 0;
    }

    public static bool operator <=(SoldeNiaVersion v1, SoldeNiaVersion v2)
    {
        return ReferenceEquals(v1, null) || !ReferenceEquals(v2, null) && v1.CompareTo(v2) <= 0;
    }

    public static bool operator ==(SoldeNiaVersion v1, SoldeNiaVersion v2)
    {
        if (ReferenceEquals(v1, null) && ReferenceEquals(v2, null)) return true;
        if (ReferenceEquals(v1, null) || ReferenceEquals(v2, null)) return false;
        return v1.Equals(v2);
    }

    public static bool operator >(SoldeNiaVersion v1, SoldeNiaVersion v2)
    {
        // v > null is true, and null > anything is false.
        return !ReferenceEquals(v1, null) && (ReferenceEquals(v2, null) || v1.CompareTo(v2) > 0);
    }

    public static bool operator >=(SoldeNiaVersion v1, SoldeNiaVersion v2)
    {
        return !ReferenceEquals(v1, null) && (ReferenceEquals(v2, null) || v1.CompareTo(v2) >= 0);
    }

    public static DeploymentEnvironments ParseEnvironment(string input)
    {
        // An "rc." prefix is caught before the switch, so "rc.2" is ReleaseCandidate. Unknown
        // words fall to Dev, and the empty string, meaning no prerelease, is Production.
        if (input.StartsWith("rc.", StringComparison.CurrentCultureIgnoreCase))
            return DeploymentEnvironments.ReleaseCandidate;

        switch (input.ToLower())
        {
            case "alpha":
            case "a":
                return DeploymentEnvironments.Alpha;
            case "beta":
            case "b":
                return DeploymentEnvironments.Beta;
            case "dev":
            case "develop":
            case "development":
            case "d":
                return DeploymentEnvironments.Dev;
            case "release":
            case "staging":
            case "preview":
            case "rc":
            case "releasecandidate":
                return DeploymentEnvironments.ReleaseCandidate;
            case "main":
            case "master":
            case "production":
            case "":
                return DeploymentEnvironments.Production;
            default:
                return DeploymentEnvironments.Dev;
        }
    }

    public static bool TryParse(string input, out SoldeNiaVersion result)
    {
        if (string.IsNullOrEmpty(input))
        {
            result = Default;
            return false;
        }

        // A leading "v" or "V" is dropped, so "v1.2.3" and "1.2.3" parse alike.
        if (input.StartsWith("v", StringComparison.InvariantCultureIgnoreCase))
            input = input.Substring(1);

        var semVerMatch = new Regex(Pattern).Match(input ?? string.Empty);

        if (!semVerMatch.Success)
        {
            result = Default;
            return false;
        }

        if (semVerMatch.Success)
        {
            try
            {
                var build = string.IsNullOrEmpty(semVerMatch.Groups[4].Value)
                    ? 0
                    : Convert.ToInt32(semVerMatch.Groups[4].Value, CultureInfo.InvariantCulture);

                // The candidate comes from the prerelease ("rc.2"), not the build metadata.
                var candidate = Regex.Match(semVerMatch.Groups[5].Value, @"^rc\.(\d+)", RegexOptions.IgnoreCase);
                // For example, "v1.2.3-rc.2" gives 1.2.3 with build 0, ReleaseCandidate from the
                // "rc." prefix, and candidate 2. "1.2.3" gives Production, because the empty
                // prerelease maps there.
                result =
                    !candidate.Success
                        ? new SoldeNiaVersion(
                            Convert.ToInt32(semVerMatch.Groups[1].Value),
                            Convert.ToInt32(semVerMatch.Groups[2].Value),
                            Convert.ToInt32(semVerMatch.Groups[3].Value),
                            build,
                            ParseEnvironment(semVerMatch.Groups[5].Value)
                        )
                        : new SoldeNiaVersion(
                            Convert.ToInt32(semVerMatch.Groups[1].Value),
                            Convert.ToInt32(semVerMatch.Groups[2].Value),
                            Convert.ToInt32(semVerMatch.Groups[3].Value),
                            build,
                            ParseEnvironment(semVerMatch.Groups[5].Value),
                            Convert.ToInt32(candidate.Groups[1].Value, CultureInfo.InvariantCulture)
                        );
            }
            catch
            {
                // A number too large for int, such as a twelve-digit major, makes Convert throw,
                // and that is reported as a failed parse.
                result = Default;
                return false;
            }
            return true;
        }

        result = Default;
        return false;
    }

    public int CompareTo(SoldeNiaVersion other)
    {
        // Environment decides before any number, so 2.0.0-dev and 1.0.0 are ordered only by their
        // environments' enum values.
        if (Equals(other)) return 0;

        if (Environment != other.Environment) return Environment.CompareTo(other.Environment);
        if (Major != other.Major) return Major.CompareTo(other.Major);
        if (Minor != other.Minor) return Minor.CompareTo(other.Minor);
        if (Revision != other.Revision) return Revision.CompareTo(other.Revision);
        return Build != other.Build ? Build.CompareTo(other.Build) : baseVersion.CompareTo(other.baseVersion);
    }

    public int CompareTo(Version other)
    {
        if (Equals(other)) return 0;
        return baseVersion.CompareTo(other);
    }

    public bool Equals(SoldeNiaVersion other)
    {
        // Candidate is not compared, so 1.2.3-rc.1 and 1.2.3-rc.2 are equal.
        return other != null &&
               Major == other.Major &&
               Minor == other.Minor &&
               Revision == other.Revision &&
               Build == other.Build &&
               Environment == other.Environment;
    }

    public bool Equals(Version other)
    {
        // Revision is matched with Version.Build, the same mapping the Version constructor uses,
        // and Build and Environment are ignored: 1.2.3-beta equals new Version(1, 2, 3).
        return other != null &&
               Major == other.Major &&
               Minor == other.Minor &&
               Revision == other.Build;
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        // Requires the exact type, so an instance of a derived type is never equal to this one.
        return obj.GetType() == typeof(SoldeNiaVersion) && Equals((SoldeNiaVersion)obj);
    }

    public override int GetHashCode()
    {
        // Equal versions print the same text, because ToString uses only the fields Equals
        // compares, so they also hash alike.
        return ToString().GetHashCode();
    }

    public override string ToString()
    {
        // A build of 0 is left out, so 1.2.3 with build 0 prints as "1.2.3".
        var build = Build > 0 ? $".{Build}" : string.Empty;

        // ReleaseCandidate prints as "-release" with no number, so 1.2.3-rc.2 prints as
        // "1.2.3-release", which parses back as ReleaseCandidate with candidate 0. Other
        // non-production environments print their lower-case enum name.
        if (Environment != DeploymentEnvironments.Production)
            return Environment == DeploymentEnvironments.ReleaseCandidate
                ? $"{Major}.{Minor}.{Revision}{build}-release"
                : $"{Major}.{Minor}.{Revision}{build}-{Environment.ToString().ToLower()}";

        return $"{Major}.{Minor}.{Revision}{build}";
    }
}
