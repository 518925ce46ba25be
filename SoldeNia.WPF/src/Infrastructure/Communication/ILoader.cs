/*
 * Loads a value of type T identified by a key of type K.
 */
namespace SoldeNia.WPF.Infrastructure.Communication;

public interface ILoader<T, K>
{
    T Load(K key);
}
