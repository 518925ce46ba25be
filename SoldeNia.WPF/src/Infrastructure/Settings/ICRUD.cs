/*
 * Generic create, read, update and delete for stored entries, with typed and Type-based overloads,
 * bulk update and a Changed event.
 */
namespace SoldeNia.WPF.Infrastructure.Settings;

public interface ICRUD
{
    event EventHandler Changed;

    void Create<T>(T entry);
    void Delete<T>(T entry);
    T Read<T>(T entry);
    object Read(object entry, Type t);
    T[] ReadAll<T>();
    void Update(object entry, Type t);
    void Update<T>(T entry);
    void UpdateRange(IEnumerable<object> entries);
}
