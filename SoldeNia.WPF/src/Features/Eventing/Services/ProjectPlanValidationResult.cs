/*
 * Validation outcome: valid exactly when no error message has been added.
 */
using System.Collections.Generic;

namespace SoldeNia.WPF.Features.Eventing.Services;

public sealed class ProjectPlanValidationResult
{
    public bool IsValid => Errors.Count == 0;
    public List<string> Errors { get; } = [];
}
