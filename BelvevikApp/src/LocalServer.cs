/*
 * Serves a data folder over HTTP on localhost so a browser view can load its files and write back
 * personal.json. The constructor binds the first free port from 48731 to 48830 and starts an
 * accept loop in the background. Each request is handled on its own task and reads Folder afresh,
 * so Folder can be changed while the server runs. Dispose stops the listener, which ends the loop.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Belvevik.App;

/// <summary>
/// Ein lokaler Web-Server für die Ansicht, nur auf diesem Rechner (localhost) erreichbar.
/// </summary>
public sealed partial class LocalServer : IDisposable
{
    private readonly HttpListener _listener;
    public int Port { get; }

    public LocalServer()
    {
        // Tries 100 ports in turn. A port already in use makes Start throw, and the next port is
        // tried.
        for (var port = 48731; port < 48831; port++)
        {
            var listener = new HttpListener();
            try
            {
                listener.Prefixes.Add($"http://localhost:{port}/");
                listener.Start();
                _listener = listener;
                Port = port;
                break;
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                // Closes the listener that failed to start before the next port is tried.
                try { listener.Close(); } catch (ObjectDisposedException) { }
            }
        }
        // If no port was free, the constructor throws and no loop is started.
        if (_listener == null)
            throw new InvalidOperationException("Kein freier Port für die Ansicht gefunden.");
        _ = Task.Run(Loop);
    }

    /// <summary>Der Daten-Ordner, von dem die Ansicht liest.</summary>
    public string Folder { get; set; } = "";

    public string Url => $"http://localhost:{Port}/";

    /// <summary>Pfad der personal.json im Ordner.</summary>
    public static string PersonalFile(string folder) => Path.Combine(folder, "personal.json");

    private async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once the listener is stopped or closed, which ends the loop.
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            { break; }
            // Handling each request on its own task keeps a slow response from blocking the next
            // accept.
            _ = Task.Run(() => Handle(ctx));
        }
    }

    /// <summary>
    /// GET / gives the book, GET of another path the file of that name in the folder; PUT
    /// /personal.json stores the diary the view sends. Anything else is 404.
    /// </summary>
    private void Handle(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        try
        {
            // Percent-decoding happens before the name is combined with the folder, so
            // "/a%20b.png" looks up "a b.png".
            var name = Uri.UnescapeDataString(ctx.Request.Url!.AbsolutePath).TrimStart('/');
            var folder = Path.GetFullPath(Folder);
            // An empty path maps to Belvevik.html. GetFullPath resolves ".." segments, so "/../x"
            // ends up outside the folder.
            var path = Path.GetFullPath(Path.Combine(folder, name.Length == 0 ? "Belvevik.html" : name));
            // A PUT replaces personal.json in Folder with the request body and answers 204 with no
            // content.
            if (ctx.Request.HttpMethod == "PUT" && name == "personal.json")
            {
                using var body = new MemoryStream();
                ctx.Request.InputStream.CopyTo(body);
                File.WriteAllBytes(PersonalFile(Folder), body.ToArray());
                res.StatusCode = 204;
            }
            else if (ctx.Request.HttpMethod == "GET" && path.StartsWith(folder + Path.DirectorySeparatorChar) && File.Exists(path))
                Send(res, File.ReadAllBytes(path), Path.GetExtension(path).ToLowerInvariant() switch
                {
                    ".html" => "text/html; charset=utf-8", ".json" => "application/json", ".png" => "image/png",
                    ".jpg" or ".jpeg" => "image/jpeg", ".txt" => "text/plain; charset=utf-8", _ => "application/octet-stream",
                });
            else
                res.StatusCode = 404;
        }
        finally
        {
            // The response is always closed, even when handling throws, so the client is not left
            // waiting.
            res.Close();
        }
    }

    private static void Send(HttpListenerResponse res, byte[] data, string type)
    {
        res.ContentType = type;
        // "no-store" makes the browser fetch the current file on every reload instead of reusing a
        // cached copy.
        res.Headers["Cache-Control"] = "no-store";
        res.ContentLength64 = data.Length;
        res.OutputStream.Write(data);
    }

    public void Dispose()
    {
        // Stopping the listener makes GetContextAsync throw in Loop, which ends the accept loop.
        try { _listener.Stop(); _listener.Close(); }
        catch (ObjectDisposedException) { }
    }
}
