/*
 * A camera found by zero-configuration discovery: its service instance name and IP address.
 */
namespace SoldeNia.WPF.Infrastructure.Communication;

public sealed record CameraInfo(string Name, string IP);
