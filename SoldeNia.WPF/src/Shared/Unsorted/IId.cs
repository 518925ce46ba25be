namespace SoldeNia.WPF.Shared.Unsorted;

// Useful for filtering individual consumer items, ie: BindingList

public interface IId
{
    public int Id { get; set; }
}
