/*
 * A CRUD store backed by a file, with Load to read that file.
 */
using System.IO;

namespace SoldeNia.WPF.Infrastructure.Settings;

public interface IFileCRUD : ICRUD
{
    FileInfo CrudFile { get; }

    void Load();
}
