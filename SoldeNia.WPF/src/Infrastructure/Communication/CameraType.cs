/*
 * Camera types, with Unknown as the fallback member.
 */
namespace SoldeNia.WPF.Infrastructure.Communication;

public enum CameraType
{
    Rayfin,
    Grenadier,
    Unknown
}
