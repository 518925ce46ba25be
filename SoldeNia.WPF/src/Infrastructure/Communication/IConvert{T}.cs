/*
 * Typed try-pattern conversion of a string into T.
 */
namespace SoldeNia.WPF.Infrastructure.Communication;

public interface IConvert<T>
{
    bool TryConvert(string data, out T convertedData);
}
