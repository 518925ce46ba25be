/*
 * Stand-in for the update server: answers the routes the update check calls with a link to the
 * newest installer of a container (a folder of versioned installer files under the root), and
 * serves the files the links name. Versions come from the file names, release dates from the
 * files' write times. 204 when no installer fits, 404 for anything else.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace UpdateServer;

public sealed class Server : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly string root;

    public Server(string root, int port)
    {
        this.root = root;
        Address = new Uri($"http://localhost:{port}/");
        listener.Prefixes.Add(Address.ToString());
    }

    public Uri Address { get; }

    public void Start()
    {
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Dispose() => listener.Close();

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            using var response = context.Response;
            try { Answer(context.Request.Url!.AbsolutePath, response); }
            catch (Exception) { } // the client went away while a file was sent
        }
    }

    private void Answer(string path, HttpListenerResponse response)
    {
        var parts = path.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        if (parts is ["files", var folder, var name] && File.Exists(Path.Combine(Folder(folder), Path.GetFileName(name))))
        {
            using var file = File.OpenRead(Path.Combine(Folder(folder), Path.GetFileName(name)));
            file.CopyTo(response.OutputStream);
            return;
        }

        (string Container, Func<FileInfo, bool> Fits)? query = parts switch
        {
            ["api", "v2", "getlinktolatest", var c, var end] when long.TryParse(end, out var e)
                => (c, f => new DateTimeOffset(f.LastWriteTimeUtc).ToUnixTimeSeconds() <= e),
            ["api", "v2", "getlinktolatestmax", var c, var max] when System.Version.TryParse(max, out var m)
                => (c, f => VersionOf(f.Name) <= m),
            ["api", "getlinktolatest", var c] => (c, _ => true),
            _ => null
        };
        var dir = query is null ? null : new DirectoryInfo(Folder(query.Value.Container));
        if (dir is null || !dir.Exists)
        {
            response.StatusCode = 404;
            return;
        }

        var newest = dir.GetFiles().Where(f => VersionOf(f.Name) is not null && query!.Value.Fits(f))
            .MaxBy(f => VersionOf(f.Name));
        if (newest is null)
        {
            response.StatusCode = 204;
            return;
        }

        var link = new Uri(Address, $"files/{Uri.EscapeDataString(dir.Name)}/{Uri.EscapeDataString(newest.Name)}");
        response.OutputStream.Write(Encoding.UTF8.GetBytes(link.ToString()));
    }

    private string Folder(string container) => Path.Combine(root, Path.GetFileName(container));

    private static System.Version? VersionOf(string fileName)
    {
        var m = Regex.Match(fileName, @"(\d+)\.(\d+)\.(\d+)(?:\.(\d+))?");
        return m.Success ? new System.Version(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value),
            int.Parse(m.Groups[3].Value), m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : 0) : null;
    }
}
