/*
 * Project plan: the import validator accepts a plan of plain folders and refuses invalid names
 * and paths that are too long, with its reasons.
 */
using SoldeNia.WPF.Features.Eventing.Models;
using SoldeNia.WPF.Features.Eventing.Services;

namespace SoldeNia.Tests;

public sealed class ProjectPlanTests : IDisposable
{
    private readonly DirectoryInfo root = Directory.CreateTempSubdirectory("plan");

    public void Dispose() => root.Delete(true);

    [Fact]
    public void ImportValidatorAcceptsAGoodPlanAndGivesReasonsForABadOne()
    {
        var source = Directory.CreateTempSubdirectory("source");
        try
        {
            source.CreateSubdirectory("Site A/Pipe 1");
            var validator = new DirectoryTreeImportValidator();

            Assert.True(validator.Validate([new DirectoryNode(source)], root.FullName).IsValid);

            var tooLong = new DirectoryNode(new DirectoryInfo(Path.Combine(root.FullName, new string('x', 250), new string('y', 20))));
            var result = validator.Validate([tooLong], root.FullName);
            Assert.False(result.IsValid);
            Assert.Contains(result.Errors, e => e.StartsWith("Path exceeds 260"));

            Assert.Contains("does not exist", validator.Validate([tooLong], Path.Combine(root.FullName, "missing")).Errors[0]);
            Assert.Contains("any importable", validator.Validate([], root.FullName).Errors[0]);
        }
        finally
        {
            source.Delete(true);
        }
    }
}
