/*
 * Single source of the current time, offset included.
 */
using System;

namespace SoldeNia.WPF.Shared.TimeSource;

public interface ITimeSourceService
{
    DateTimeOffset Now();
}
