/*
 * Keeps a local game install in step with an update server and then launches it. Start picks a
 * platform and runs compareFiles. compareFiles checks the launcher version, then has checkFiles
 * fill changedFiles by comparing local CRC32 values with a server list, and sets the main button
 * to PLAY or PATCH. Pressing PATCH runs ProcessPatch, which downloads one zip through FileDownload
 * and unpacks only the changed entries through ExtractDownload. The coroutines share curProgress,
 * curBytes, downloading, downloadPath and changedFiles, and Update redraws the progress UI from
 * them each frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using ionic.utils.zip;
using ICSharpCode.SharpZipLib.Zip;

public class Downloader : MonoBehaviour
{
    [Serializable]
    public class FileData
    {
        public string path;
        public string file;
        public ulong size;
        public string hash;
    }

    public FileData[] fileData;

    public string platform;
    public string downloadPath;
    public ulong buildSize;
    public long extractSize;

    public string version;

    /// <summary>
    /// Install root, one folder above Application.dataPath; every local check, download and
    /// extraction path is built from it.
    /// </summary>
    string dataPath;

    /// <summary>
    /// Endpoint names are appended with no separator, so this prefix has to end with a slash.
    /// </summary>
    public string httpPath;

    public Text totalProgressText;
    public Slider totalProgressBar;
    public Button mainButton;
    public Text downloadStatus;
    public Text downloadSpeed;
    public Text patchNotes;
    public Text versionText;

    float speedTimer;
    /// <summary>
    /// curBytes is written by FileDownload each frame; prevBytes holds the byte count at the last
    /// once-per-second speed sample.
    /// </summary>
    ulong prevBytes, curBytes;
    public ulong downloadedBytes;
    public float downSpeed;
    public string downloadVersion;
    public string gameVersion;

    /// <summary>
    /// Percentage from 0 to 100, shared by checking, downloading and extraction; Update turns it
    /// into the label and the slider value.
    /// </summary>
    public float curProgress;
    public int curDownload;
    public float totalProgress;


    public bool downloading, extracting;

    private void Start()
    {
        // Fixes number formatting and parsing to the invariant culture, so the UInt64 parse and
        // the speed text do not depend on the user's regional settings.
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

        dataPath = Application.dataPath + "/../";

        // Removes old copies that ExtractDownload renamed with a trailing underscore, but only in
        // the top folder.
        foreach (string file in Directory.GetFiles(dataPath, "*_", SearchOption.TopDirectoryOnly))
        {
            File.Delete(file);
        }

        // Sent as the platform query parameter when checkFiles requests the file list.
        if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor)
        {
            platform = "mac";
        }
        else
        {
            platform = "windows";
        }

        // The button stays disabled until compareFiles has finished checking.
        setButton(false, "PLAY");
        StartCoroutine(compareFiles());
    }

    /// <summary>
    /// Unpacks the zip into targetDirectory in two passes. The first pass picks entries and sums
    /// their sizes, and the second writes them while advancing curProgress by bytes.
    /// </summary>
    public IEnumerator ExtractDownload(string zipPath,
        string targetDirectory,
        int bufferSize = 262144
    )
    {
        int files = 0;
        long curSize = 0; 

        // Decodes entry names as UTF-8, so non-ASCII file names match the names in changedFiles.
        ZipConstants.DefaultCodePage = System.Text.Encoding.UTF8.CodePage;
        var zipFile = new ZipFile(zipPath);

        long totalFiles = 0; long totalSize = 0;

        List<ZipEntry> extractFile = new List<ZipEntry>();

        foreach (ZipEntry entry in zipFile)
        {
            // Directory entries have an empty file name and are skipped.
            if (Path.GetFileName(entry.Name) != "")
            {
                string filePath = Path.Combine(targetDirectory, entry.Name);

                // An entry is kept only if checkFiles marked it as changed and it resolves inside
                // the target, so a name such as "../x" is never written.
                if (changedFiles.Contains(entry.Name) && IsWithinDirectory(targetDirectory, filePath))
                {
                    totalSize += entry.Size;
                    totalFiles++;
                    extractFile.Add(entry);
                }
            }
        }

        foreach (ZipEntry entry in extractFile)
        {
            string directoryPath = Path.GetDirectoryName(entry.Name);
            string fileName = Path.GetFileName(entry.Name);

            if (directoryPath.Length > 0)
            {
                Directory.CreateDirectory(Path.Combine(targetDirectory, directoryPath));
            }

            if (fileName != "")
            {
                string outputFileName = Path.Combine(targetDirectory, entry.Name);

                // An existing file is moved aside to name + "_" before the new one is created.
                // ProcessPatch looks for such copies of the two executables to decide whether to
                // restart.
                if (File.Exists(outputFileName))
                {
                    File.Delete(outputFileName + "_");
                    File.Move(outputFileName, outputFileName + "_");
                }

                using (FileStream outputFile = File.Create(outputFileName))
                {
                    files++;
                    downloadStatus.text = "Extracting files " + files + "/" + totalFiles;

                    if (entry.Size > 0)
                    {
                        Stream zippedStream = zipFile.GetInputStream(entry);

                        byte[] dataBuffer = new byte[bufferSize];
                        int bytesRead;
                        // Each chunk of up to bufferSize bytes yields one frame; with the default
                        // 262144 bytes, a 1 MB entry takes four frames.
                        while ((bytesRead = zippedStream.Read(dataBuffer, 0, bufferSize)) > 0)
                        {
                            outputFile.Write(dataBuffer, 0, bytesRead);
                            outputFile.Flush();
                            curSize += bytesRead;
                            // Progress counts bytes of the selected entries only. For example, 30
                            // MB written out of a 120 MB selection gives 25.
                            curProgress = (float)curSize / totalSize * 100;
                            yield return null;
                        }
                        zippedStream.Close();
                    }
                }
            }
        }

        zipFile.Close();

        yield return null;
    }

    void Update()
    {
        if (downloading)
        {
            downloadedBytes = curBytes;

            speedTimer += Time.deltaTime;

            // The rate is sampled about once per second from the byte difference since the last
            // sample, then rounded to two decimals.
            if (speedTimer >= 1.0f && downloadedBytes > 0)
            {
                downSpeed = (downloadedBytes - prevBytes) * 0.001f / 1024;
                downSpeed = Mathf.Round(downSpeed * 100) / 100;
                speedTimer = 0.0f;
                prevBytes = downloadedBytes;
            }

            downloadStatus.text = "Downloading files " + BytesToGb(downloadedBytes) + "/" + BytesToGb(buildSize) + " GB";
            downloadSpeed.text = downSpeed + " MB/sec";
        }
        else
        {
            downloadSpeed.text = "";
        }

        totalProgressText.text = curProgress.ToString("F0") + "%";
        totalProgressBar.value = curProgress / 100;

        versionText.text = gameVersion;
    }

    public void recheckButton()
    {
        StartCoroutine(compareFiles());
    }

    /// <summary>
    /// Relative paths exactly as the server lists them. checkFiles fills this list and
    /// ExtractDownload matches zip entry names against it.
    /// </summary>
    public List<string> changedFiles = new List<string>();

    /// <summary>
    /// Requests the file list for the given type, then marks each listed file that is missing,
    /// differs by CRC32, or is forced. It yields one frame per file so the status text updates.
    /// </summary>
    IEnumerator checkFiles(string type, bool force = false)
    {
        changedFiles.Clear();
        // An empty downloadPath after this coroutine tells callers that the list could not be
        // fetched.
        downloadPath = "";

        downloadStatus.text = "Gathering file list...";

        UnityWebRequest getFiles = UnityWebRequest.Get(httpPath + "getplatformfiles.php?type=" + type + "&platform=" + platform);
        yield return getFiles.SendWebRequest();

        // Succeeded
        if (!getFiles.isHttpError && !getFiles.isNetworkError && getFiles.downloadHandler.text != "")
        {
            curProgress = 0;

            // The first line is "downloadPath#buildSize"; each later line is "#"-separated, with
            // the relative path in field 0 and the CRC32 in field 2.
            string[] fileList = getFiles.downloadHandler.text.Split(new string[] { "\n" }, System.StringSplitOptions.None);
            string[] buildArr = fileList[0].Split(new string[] { "#" }, System.StringSplitOptions.None);

            CRC32 crc32 = new CRC32();

            downloadPath = buildArr[0];
            buildSize = System.UInt64.Parse(buildArr[1]);

            for (int i = 1; i < fileList.Length; i++)
            {
                if (fileList[i] != "")
                {
                    string[] files = fileList[i].Split(new string[] { "#" }, System.StringSplitOptions.None);

                    // The log file is never checked or marked as changed.
                    if (files[0] != "output_log.txt")
                    {
                        FileInfo fileInfo = new FileInfo(dataPath + "/" + files[0]);
                        downloadStatus.text = "Checking file " + i + "/" + (fileList.Length - 1) + "...";

                        // With force set, every listed file counts as changed without being read.
                        bool changed = force || !fileInfo.Exists;
                        if (!changed)
                        {
                            using (FileStream fileStream = fileInfo.OpenRead())
                            {
                                // Compares the decimal text of the unsigned CRC with the server's
                                // field.
                                changed = crc32.GetCrc32(fileStream).ToString() != files[2];
                            }
                        }

                        if (changed)
                        {
                            changedFiles.Add(files[0]);
                        }

                        yield return null;
                    }
                }
            }
        }
        else
        {
            downloadStatus.text = "Update server is offline. Try again in a few minutes...";
        }

        yield return null;
    }

    /// <summary>
    /// Picks the update path. If launcher.txt matches version, it checks game files and sets PLAY
    /// or PATCH; otherwise it force-lists launcher files and offers PATCH.
    /// </summary>
    IEnumerator compareFiles()
    {
        setButton(false, "PLAY");

        StartCoroutine(loadNotes());

        downloadVersion = "";

        UnityWebRequest launchercheck = UnityWebRequest.Get(httpPath + "launcher.txt");
        yield return launchercheck.SendWebRequest();

        if (!launchercheck.isHttpError && !launchercheck.isNetworkError)
        {
            if (launchercheck.downloadHandler.text == version)
            {

                UnityWebRequest getVersion = UnityWebRequest.Get(httpPath + "getversion.php");
                yield return getVersion.SendWebRequest();

                // Succeeded
                if (!getVersion.isHttpError && !getVersion.isNetworkError)
                {
                    downloadVersion = getVersion.downloadHandler.text;

                    if (File.Exists(dataPath + "/version.txt"))
                    {
                        gameVersion = File.ReadAllText(dataPath + "/version.txt");
                    }
                    else
                    {
                        gameVersion = "";
                    }

                    yield return StartCoroutine(checkFiles("game"));

                    // The file list failed, so the coroutine stops and the button stays disabled.
                    if (downloadPath == "")
                    {
                        yield break;
                    }

                    if (changedFiles.Count == 0)
                    {
                        setButton(true, "PLAY");
                        downloadStatus.text = "Game is up to date!";
                        curProgress = 100;
                    }
                    else
                    {
                        setButton(true, "PATCH");
                        downloadStatus.text = "New game data available, press patch to start downloading!";
                    }
                }
                else
                {
                    downloadStatus.text = "Update server is offline. Try again in a few minutes...";
                }
            }
            else
            {
                yield return StartCoroutine(checkFiles("launcher", true));

                if (downloadPath == "")
                {
                    yield break;
                }

                setButton(true, "PATCH");
                downloadStatus.text = "New launcher update required, press patch to start downloading!";
            }
        }
    }

    /// <summary>
    /// Download, extract, delete the zip and record the version, then restart if an executable was
    /// replaced, or else run the check again.
    /// </summary>
    IEnumerator ProcessPatch()
    {
        if (downloadPath != "")
        {

            Debug.Log("Starting download... " + downloadPath);

            setButton(false, "PLAY");

            yield return StartCoroutine(FileDownload(downloadPath));

            // If the download failed, no zip exists and the coroutine ends before the recheck,
            // which leaves the button disabled.
            if (!File.Exists(dataPath + "/patch.zip"))
            {
                yield break;
            }

            yield return StartCoroutine(ExtractDownload(dataPath + "/patch.zip", dataPath));

            File.Delete(dataPath + "/patch.zip");

            // downloadVersion stays empty when the version request failed or the launcher path was
            // taken, and then version.txt is left unchanged.
            if (downloadVersion != "")
            {
                File.WriteAllText(dataPath + "/version.txt", downloadVersion);
            }

            // A renamed executable copy means a running binary was replaced, so a new launcher
            // process is started and this one quits.
            if (File.Exists(dataPath + "/Launcher.exe_") || File.Exists(dataPath + "/SamuTale.exe_"))
            {
                //restart

                System.Diagnostics.Process.Start("Launcher.exe");
                Application.Quit();
            }
        }

        StartCoroutine(compareFiles());
    }

    /// <summary>
    /// Starts the request without awaiting it and polls each frame, copying byte counts and
    /// progress for Update.
    /// </summary>
    IEnumerator FileDownload(string fileLocation)
    {
        UnityWebRequest www = UnityWebRequest.Get(httpPath + fileLocation);
        www.SendWebRequest();

        curProgress = 0;

        while (!www.isDone)
        {
            downloading = true;

            curBytes = www.downloadedBytes;
            curProgress = www.downloadProgress * 100;
            yield return null;
        }

        if (!www.isHttpError && !www.isNetworkError)
        {
            curProgress = 100;


            // The whole response is held in memory before it is written as patch.zip.
            File.WriteAllBytes(dataPath + "/patch.zip", www.downloadHandler.data);

            yield return null;
        }
        else
        {
            downloadStatus.text = "Update server is offline. Try again in a few minutes...";
        }
        downloading = false;
    }

    /// <summary>
    /// The label is the Text on the button's first child, and pressButton dispatches on that label.
    /// </summary>
    void setButton(bool active, string text)
    {
        mainButton.interactable = active;
        mainButton.transform.GetChild(0).GetComponent<Text>().text = text;
    }

    /// <summary>
    /// The label doubles as the launcher state: PLAY starts the game with a "launcherstart"
    /// argument and quits, while PATCH runs ProcessPatch.
    /// </summary>
    public void pressButton()
    {
        string curText = mainButton.transform.GetChild(0).GetComponent<Text>().text;
        if (curText == "PLAY")
        {
            Debug.Log("Starting game...");

            System.Diagnostics.Process.Start(dataPath + "/Game_Data/SamuTale.exe", "launcherstart");
            Application.Quit();

        }
        else if (curText == "PATCH")
        {
            StartCoroutine(ProcessPatch());
        }
    }

    /// <summary>
    /// Turns server HTML into text with the engine's rich-text tags and shows it in patchNotes.
    /// </summary>
    IEnumerator loadNotes()
    {
        UnityWebRequest getNotes = UnityWebRequest.Get(httpPath + "getpatchnotes.php");
        yield return getNotes.SendWebRequest();

        bool downloadError = (getNotes.isHttpError || getNotes.isNetworkError);

        string loadText = "";

        if (!downloadError)
        {
            loadText = getNotes.downloadHandler.text;

            // Raw newlines are stripped first, so only the tag replacements below create line
            // breaks.
            loadText = loadText.Replace("\n", "");
            loadText = loadText.Replace("&#39;", "'");
            loadText = loadText.Replace("&nbsp;", " ");
            // "&amp;" is decoded after the other entities, so "&amp;nbsp;" ends up as the literal
            // text "&nbsp;" and not as a space.
            loadText = loadText.Replace("&amp;", "&");

            loadText = loadText.Replace("<h1>", "<size=17>");
            loadText = loadText.Replace("</h1>", "</size>\n\n");
            loadText = loadText.Replace("<p>", "");
            loadText = loadText.Replace("</p>", "\n\n");

            loadText = loadText.Replace("<ul>", "");
            loadText = loadText.Replace("<li>", "");
            loadText = loadText.Replace("</li>", "");
            loadText = loadText.Replace("</ul>", "\n");

            loadText = loadText.Replace("<br />", "\n");
            loadText = loadText.Replace("<br/>", "\n");
            loadText = loadText.Replace("<br>", "\n");
        }
        else
        {
            loadText = "Download server seems to be offline. Try again in a few minutes...";
        }

        patchNotes.text = loadText;
    }

    /// <summary>
    /// Resolves both paths to full form and checks the prefix using ordinal comparison.
    /// </summary>
    private static bool IsWithinDirectory(string baseDirectory, string path)
    {
        string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
        // The trailing separator stops a sibling such as "/game2/x" from matching the base
        // "/game".
        if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) && !basePath.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
        {
            basePath += Path.DirectorySeparatorChar;
        }
        string fullPath = Path.GetFullPath(path);
        return fullPath.StartsWith(basePath, StringComparison.Ordinal);
    }

    /// <summary>
    /// Two decimals, e.g. 1610612736 bytes / 1024³ = 1.5.
    /// </summary>
    float BytesToGb(ulong bytes)
    {
        return Mathf.Round(bytes / 1024f / 1024f / 1024f * 100f) / 100;
    }

}
