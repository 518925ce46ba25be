namespace SoldeNia.WPF.Shared.Unsorted;

// Useful for widgets having child objects that can be added or removed by consumer
// Can check against Id for unique consumer operations, ie: BindingList

public interface IContainer<T>
{
    void Add(T thing);
    void Remove(T thing);
}
