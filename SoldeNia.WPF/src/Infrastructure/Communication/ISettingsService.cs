/*
 * Entry-keyed settings store opened from a named file. It supports add, load (optionally creating
 * missing entries), load all under a root entry that defaults to SoldeNia, update and remove. Each
 * entry carries a node value and string attributes, and TryLoad reports success as a bool.
 */
namespace SoldeNia.WPF.Infrastructure.Communication;

public interface ISettingsService
{
    void Add(string entry, string? nodeValue = null, Dictionary<string, string>? attributes = null);
    XInfo Load(string entry, bool createNewIfDoesntExist = true);
    T Load<T>(string entry, bool createNewIfDoesntExist = true);
    IEnumerable<XInfo> LoadAll(string entry = "SoldeNia");
    void Open(string fileName, bool overwrite = false);
    void Remove(string entry);

    bool TryLoad<T>(string entry, out T value);

    void Update(string entry, string nodeValue = null, Dictionary<string, string>? attributes = null, bool overwrite = true);
    void Update(string entry, object nodeValue, Dictionary<string, string>? attributes = null, bool overwrite = true);
}
