/*
 * Keeps items that have an int Id in a JSON file through JSONFileCRUD, which has Load called once
 * in the constructor, and hands out ids on create. Each method asks fileCrud for the full list and
 * finds items by Id. Read throws for an unknown id, and Delete and Update go through it first.
 */
using System.IO;
using SoldeNia.WPF.Shared.Unsorted;

namespace SoldeNia.WPF.Infrastructure.Settings;

/// <remarks>
/// This class is not thread safe and should not be accessed by two processes at the same time.
/// </remarks>
public class AutoIncrementCRUD<T> where T : IId
{
    private readonly JSONFileCRUD fileCrud;

    public AutoIncrementCRUD(FileInfo file)
    {
        fileCrud = new JSONFileCRUD(file);
        fileCrud.Load();
    }

    public void Create(T o)
    {
        var list = fileCrud.ReadAll<T>();
        var id = 0;
        // Ids continue after the largest one present, so gaps are not reused: with ids 0, 3 and 5
        // the next is 6. An empty store starts at 0.
        if (list.Length > 0) id = list.Max(s => s.Id) + 1;

        o.Id = id;
        fileCrud.Create(o);
    }

    public void Delete(int id)
    {
        var item = Read(id);
        if (item == null) throw new NullReferenceException($"Object with {id} doesn't exist.");

        fileCrud.Delete(item);
    }

    public T Read(int id)
    {
        var item = fileCrud.ReadAll<T>().FirstOrDefault(o => o.Id == id);
        if (item != null) return item;

        throw new NullReferenceException($"Object with {id} doesn't exist.");
    }

    public IEnumerable<T> ReadAll()
    {
        return fileCrud.ReadAll<T>();
    }

    public void Update(T o)
    {
        try
        {
            // Read throws NullReferenceException for an unknown id, so only an existing item
            // reaches fileCrud.Update.
            Read(o.Id);
        }
        catch
        {
            throw;
        }

        fileCrud.Update(o);
    }
}
