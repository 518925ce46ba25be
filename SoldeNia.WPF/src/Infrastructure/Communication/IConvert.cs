/*
 * Try-pattern conversion of a string into an untyped object.
 */
namespace SoldeNia.WPF.Infrastructure.Communication;

public interface IConvert
{
    bool TryConvert(string data, out object convertedData);
}
