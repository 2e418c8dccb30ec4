// A plain stand-in for the game's update server, not the real server: it serves one folder, at a prefix
// (default http://localhost:8080/), with the framework's HttpListener, as src/Downloader.cs asks for it.
// launcher.txt, getversion.php and getpatchnotes.php are files of the folder, served as they are.
// getplatformfiles.php?type=T&platform=P zips the folder's T/P/ in memory and answers
// "<zip path>#<zip size>", then "<path>#<size>#<CRC32>" a file, a line each (no final newline); the zip is then served at that path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using ionic.utils.zip;

public class UpdateServer : IDisposable
{
    readonly string folder;
    readonly HttpListener listener = new HttpListener();
    readonly Dictionary<string, byte[]> zips = new Dictionary<string, byte[]>();

    public UpdateServer(string folder, string prefix)
    {
        this.folder = folder;
        listener.Prefixes.Add(prefix);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    static void Main(string[] args)
    {
        string prefix = args.Length > 1 ? args[1] : "http://localhost:8080/";
        new UpdateServer(args[0], prefix);
        Console.WriteLine("Update server stand-in: serving " + args[0] + " at " + prefix);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose()
    {
        listener.Close();
    }

    void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = listener.GetContext();
            }
            catch (Exception)
            {
                return; // closed
            }
            byte[] body = null;
            try
            {
                body = Answer(context.Request);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            context.Response.StatusCode = body == null ? 404 : 200;
            if (body != null)
            {
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            context.Response.Close();
        }
    }

    byte[] Answer(HttpListenerRequest request)
    {
        string path = request.Url.AbsolutePath.TrimStart('/');
        if (path == "getplatformfiles.php")
        {
            return Encoding.UTF8.GetBytes(List(request.QueryString["type"], request.QueryString["platform"]));
        }
        if (zips.ContainsKey(path))
        {
            return zips[path];
        }
        string file = Path.Combine(folder, path);
        return File.Exists(file) ? File.ReadAllBytes(file) : null;
    }

    string List(string type, string platform)
    {
        string directory = Path.Combine(folder, type, platform);
        if (!Directory.Exists(directory))
        {
            return "";
        }

        string list = "";
        CRC32 crc32 = new CRC32();
        MemoryStream zip = new MemoryStream();
        using (ZipOutputStream zipStream = new ZipOutputStream(zip))
        {
            foreach (string file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
            {
                string name = file.Substring(directory.Length + 1).Replace('\\', '/');
                zipStream.PutNextEntry(new ZipEntry(name));
                using (FileStream input = File.OpenRead(file))
                {
                    list += "\n" + name + "#" + input.Length + "#" + crc32.GetCrc32AndCopy(input, zipStream);
                }
            }
        }

        string zipPath = type + "_" + platform + ".zip";
        zips[zipPath] = zip.ToArray();
        return zipPath + "#" + zips[zipPath].Length + list;
    }
}
