// Stand-in for the GitHub contents API: serves a local folder's listings and files on loopback, for running Mods-Updater here.
// Usage: dotnet run stubs/GitHubApi.cs -- FOLDER PORT
#:package Newtonsoft.Json@13.0.3
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

string root = Path.GetFullPath(args[0]);
string prefix = $"http://127.0.0.1:{args[1]}/";
var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"Serving {root} at {prefix}");

while (true)
{
    HttpListenerContext context = listener.GetContext();
    string path = Path.Combine(root, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).Trim('/'));
    byte[] body = [];
    if (Directory.Exists(path))
    {
        var listing = new JArray();
        foreach (string entry in Directory.GetFileSystemEntries(path))
        {
            string url = prefix + Uri.EscapeDataString(Path.GetRelativePath(root, entry)).Replace("%2F", "/");
            // Entries hold only name and download_url; GitHub's contents API adds type, path, sha
            // and size, and also nulls download_url for folders.
            listing.Add(new JObject { ["name"] = Path.GetFileName(entry), ["download_url"] = File.Exists(entry) ? url : null });
        }
        body = Encoding.UTF8.GetBytes(listing.ToString());
    }
    else if (File.Exists(path))
    {
        body = File.ReadAllBytes(path);
    }
    else
    {
        context.Response.StatusCode = 404;
    }
    context.Response.OutputStream.Write(body);
    context.Response.Close();
}
