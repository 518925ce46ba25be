/*
 * A semantic version's parts as SoldeNiaVersion reads them: major, minor, revision and the
 * prerelease label ("" for none).
 */
namespace SoldeNia.WPF.Shared.Helpers;

public record SemanticVersion(int Major, int Minor, int Revision, string Prerelease = "");
