// Unity's part, which the engine stand-in (stubs/UnityEngine) leaves to its host: the launcher's scene put
// together as the scene file would, about 30 frames a second, and the typed lines "press" and "recheck"
// passed on as clicks on the main button and the recheck button. It prints each change of the screen.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

public static class Launcher
{
    // The scene, with the values its inspector sets.
    public static Downloader Scene()
    {
        Downloader downloader = new GameObject().AddComponent<Downloader>();
        downloader.totalProgressText = Add<Text>();
        downloader.totalProgressBar = Add<Slider>();
        downloader.mainButton = Add<Button>();
        Add<Text>().transform.SetParent(downloader.mainButton.transform);
        downloader.downloadStatus = Add<Text>();
        downloader.downloadSpeed = Add<Text>();
        downloader.patchNotes = Add<Text>();
        downloader.versionText = Add<Text>();
        downloader.httpPath = "http://localhost:8080/";
        downloader.version = "1.0";
        return downloader;
    }

    static T Add<T>() where T : Component, new()
    {
        return new GameObject().AddComponent<T>();
    }

    static void Main()
    {
        Downloader downloader = Scene();
        new Thread(() =>
        {
            try
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (line == "press")
                    {
                        MonoBehaviour.Click(downloader.pressButton);
                    }
                    else if (line == "recheck")
                    {
                        MonoBehaviour.Click(downloader.recheckButton);
                    }
                }
            }
            catch (IOException)
            {
                // A launcher restarted after its update has no terminal to read: as a closed input, it runs on.
            }
        }) { IsBackground = true }.Start();

        string[] shown = new string[6];
        Stopwatch clock = Stopwatch.StartNew();
        while (true)
        {
            Time.deltaTime = (float)clock.Elapsed.TotalSeconds;
            clock.Restart();
            MonoBehaviour.RunFrame();

            string[] screen =
            {
                "status: " + downloader.downloadStatus.text,
                "progress: " + downloader.totalProgressText.text + ", bar " + downloader.totalProgressBar.value.ToString("F2"),
                "speed: " + downloader.downloadSpeed.text,
                "version: " + downloader.versionText.text,
                "button: " + downloader.mainButton.transform.GetChild(0).GetComponent<Text>().text + (downloader.mainButton.interactable ? "" : " (disabled)"),
                "patch notes:\n" + downloader.patchNotes.text
            };
            for (int i = 0; i < screen.Length; i++)
            {
                if (screen[i] != shown[i])
                {
                    Console.WriteLine(shown[i] = screen[i]);
                }
            }
            Thread.Sleep(33);
        }
    }
}
