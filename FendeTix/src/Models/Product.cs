/*
 * A product the licence tool can license: its code, its name and the folder it installs to, and
 * whether it was found installed on this computer.
 */
using System.IO;

namespace FendeTix.Models;

public class Product
{
    public Product(int code, string name, DirectoryInfo installDirectory)
    {
        ProductCode = code;
        ProductName = name;
        InstallDirectory = installDirectory;
    }

    public int ProductCode { get; }
    public string ProductName { get; }
    public DirectoryInfo InstallDirectory { get; set; }
    public bool IsInstalled { get; set; }

    public override string ToString() => $"{ProductCode} - {ProductName}";
}
