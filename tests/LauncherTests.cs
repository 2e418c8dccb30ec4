extern alias server;
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Zip;
using ionic.utils.zip;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class CRC32Tests
{
    [Fact]
    public void GetCrc32GivesTheCheckValue()
    {
        // 3421780262 is the usual CRC-32 check value for the ASCII digits 1 to 9.
        Assert.Equal(3421780262u, new CRC32().GetCrc32(new MemoryStream(Encoding.ASCII.GetBytes("123456789"))));
    }

    [Fact]
    public void GetCrc32AndCopyCopiesAndCountsPastItsBuffer()
    {
        // The 20000 bytes come from a fixed seed, so every run uses the same input. The expected
        // value comes from SharpZipLib's Crc32 in a single Update call.
        byte[] input = new byte[20000];
        new Random(1).NextBytes(input);
        Crc32 reference = new Crc32();
        reference.Update(input);
        CRC32 crc32 = new CRC32();
        MemoryStream output = new MemoryStream();

        Assert.Equal(reference.Value, crc32.GetCrc32AndCopy(new MemoryStream(input), output));
        Assert.Equal(input, output.ToArray());
        Assert.Equal(input.Length, crc32.TotalBytesRead);
    }
}

// The launcher as example/Launcher.cs puts it together, against the update server stand-in on a free port.
public class DownloaderTests : IDisposable
{
    const string NewData = "New game data available, press patch to start downloading!";
    const string UpToDate = "Game is up to date!";
    const string Offline = "Update server is offline. Try again in a few minutes...";

    readonly string served = Folder(), install = Folder();
    server::UpdateServer updateServer;
    /// <summary>
    /// Tests that build their own scene read this address too, so the server and the downloader
    /// must share it.
    /// </summary>
    readonly string httpPath = "http://localhost:" + FreePort() + "/";

    public DownloaderTests()
    {
        Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample"), served);
        updateServer = new server::UpdateServer(served, httpPath);
        // The tests then expect the game files, version.txt and patch.zip in install, the folder
        // above Launcher_Data.
        Application.dataPath = Path.Combine(install, "Launcher_Data");
    }

    public void Dispose()
    {
        updateServer.Dispose();
        Directory.Delete(served, true);
        Directory.Delete(install, true);
    }

    [Fact]
    public void StartupCheckFindsNewDataThenUpToDateFiles()
    {
        Downloader downloader = Start(NewData);
        Assert.Equal("PATCH", Label(downloader));
        Assert.True(downloader.mainButton.interactable);

        // Copying the served windows files into install makes every local file match the list, so
        // the recheck must report up to date.
        Copy(Path.Combine(served, "game", "windows"), install);
        downloader.recheckButton();
        RunUntil(() => downloader.downloadStatus.text == UpToDate);
        Assert.Equal("PLAY", Label(downloader));

        // With the game folder gone, the server's list answer is empty, and the downloader shows
        // it as Offline.
        Directory.Delete(Path.Combine(served, "game"), true);
        downloader.recheckButton();
        RunUntil(() => downloader.downloadStatus.text == Offline);
        // Ten more frames check that Offline stays and that the main button stays disabled.
        for (int frame = 0; frame < 10; frame++)
        {
            MonoBehaviour.RunFrame();
        }
        Assert.Equal(Offline, downloader.downloadStatus.text);
        Assert.False(downloader.mainButton.interactable);
    }

    [Fact]
    public void PatchInstallsTheChangedFiles()
    {
        Downloader downloader = Start(NewData);
        // With the server closed before the press, the download fails. It must leave no partial
        // patch.zip behind.
        updateServer.Dispose();
        downloader.pressButton();
        RunUntil(() => downloader.downloadStatus.text == Offline);
        Assert.False(File.Exists(Path.Combine(install, "patch.zip")));

        // The new server binds the same address, which Dispose released.
        updateServer = new server::UpdateServer(served, httpPath);
        downloader.recheckButton();
        RunUntil(() => downloader.downloadStatus.text == NewData);
        Patch(downloader);

        string game = Path.Combine(served, "game", "windows");
        foreach (string file in Directory.GetFiles(game, "*", SearchOption.AllDirectories))
        {
            // Each served file maps to its install path by cutting off the served folder's prefix.
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(install + file.Substring(game.Length)));
        }
        Assert.Equal(File.ReadAllText(Path.Combine(served, "getversion.php")), File.ReadAllText(Path.Combine(install, "version.txt")));
        Assert.False(File.Exists(Path.Combine(install, "patch.zip")));
        Assert.Equal("PLAY", Label(downloader));
        Assert.Equal(100, downloader.curProgress);
    }

    [Fact]
    public void SecondPatchOfTheSameFileInstallsItsNewVersion()
    {
        string file = Path.Combine("Game_Data", "level1.txt");
        Directory.CreateDirectory(Path.Combine(install, "Game_Data"));
        // The "old" local content makes sure the first patch overwrites an existing file.
        File.WriteAllText(Path.Combine(install, file), "old");
        Downloader downloader = Start(NewData);
        Patch(downloader);

        // New content gives the file a new size and CRC in the list, so the recheck sees a change
        // again.
        File.WriteAllText(Path.Combine(served, "game", "windows", file), "second");
        downloader.recheckButton();
        RunUntil(() => downloader.downloadStatus.text == NewData);
        Patch(downloader);
        Assert.Equal("second", File.ReadAllText(Path.Combine(install, file)));
    }

    [Fact]
    public void OtherLauncherVersionListsEveryLauncherFile()
    {
        // Scene sets version 1.0, so the "2.0" here starts the launcher update path.
        File.WriteAllText(Path.Combine(served, "launcher.txt"), "2.0");
        Directory.CreateDirectory(Path.Combine(served, "launcher", "windows"));
        foreach (string name in new[] { "Launcher.exe", "UnityEngine.dll" })
        {
            File.WriteAllText(Path.Combine(served, "launcher", "windows", name), name);
            // The local copies match the served ones, yet both names must still be listed.
            File.WriteAllText(Path.Combine(install, name), name);
        }

        Downloader downloader = Start("New launcher update required, press patch to start downloading!");
        Assert.Equal("PATCH", Label(downloader));
        // Sorted first, so the comparison does not depend on the order the server's directory
        // listing gives.
        downloader.changedFiles.Sort();
        Assert.Equal(new[] { "Launcher.exe", "UnityEngine.dll" }, downloader.changedFiles);
    }

    [Fact]
    public void PatchNotesAreRichTextOrSayTheServerIsOffline()
    {
        Downloader downloader = Launcher.Scene();
        downloader.httpPath = httpPath;
        // Patch notes load on their own from the first frames, without waiting for a status.
        RunUntil(() => downloader.patchNotes.text != "");
        Assert.Equal("<size=17>Patch 0.1.0</size>\n\nNew levels & fixes.\n\nThe launcher's file checkOne\ntwo\nthree\nfour five\n", downloader.patchNotes.text);

        downloader = Launcher.Scene();
        // A fresh free port has no server, so the notes request fails.
        downloader.httpPath = "http://localhost:" + FreePort() + "/";
        RunUntil(() => downloader.patchNotes.text != "");
        Assert.Equal("Download server seems to be offline. Try again in a few minutes...", downloader.patchNotes.text);
    }

    [Fact]
    public void ExtractDownloadLeavesOutEntriesOutsideTheTarget()
    {
        // The "../x.txt" entry would land in install, one level above target.
        string zip = Path.Combine(served, "patch.zip"), target = Directory.CreateDirectory(Path.Combine(install, "target")).FullName;
        using (ZipOutputStream zipStream = new ZipOutputStream(File.Create(zip)))
        {
            foreach (string name in new[] { "../x.txt", "a.txt" })
            {
                zipStream.PutNextEntry(new ZipEntry(name));
                zipStream.WriteByte(1);
            }
        }
        Downloader downloader = Launcher.Scene();
        downloader.changedFiles.AddRange(new[] { "../x.txt", "a.txt" });

        // MoveNext runs the coroutine to its end with no RunFrame, so nothing it yields is waited
        // on.
        IEnumerator extract = downloader.ExtractDownload(zip, target);
        while (extract.MoveNext())
        {
        }
        Assert.True(File.Exists(Path.Combine(target, "a.txt")));
        Assert.False(File.Exists(Path.Combine(install, "x.txt")));
    }

    Downloader Start(string status)
    {
        Downloader downloader = Launcher.Scene();
        downloader.httpPath = httpPath;
        RunUntil(() => downloader.downloadStatus.text == status);
        return downloader;
    }

    static void Patch(Downloader downloader)
    {
        downloader.pressButton();
        RunUntil(() => downloader.downloadStatus.text == UpToDate);
    }

    static void RunUntil(Func<bool> done)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (!done())
        {
            // Fails the test rather than looping forever when a status never appears.
            Assert.True(clock.Elapsed.TotalSeconds < 30, "the launcher did not get there in 30 seconds");
            MonoBehaviour.RunFrame();
            // The short sleep lets the server and WebClient threads make progress between frames.
            Thread.Sleep(1);
        }
    }

    static string Label(Downloader downloader)
    {
        // Scene puts the label Text on the main button's only child.
        return downloader.mainButton.transform.GetChild(0).GetComponent<Text>().text;
    }

    static string Folder()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    }

    static void Copy(string from, string to)
    {
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            // The path relative to from is appended to to, so to must not end with a separator.
            // File.Copy throws if the copy already exists.
            string copy = to + file.Substring(from.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
    }

    static int FreePort()
    {
        // Port 0 makes the system pick a free port, and stopping the listener lets the update
        // server bind it.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
