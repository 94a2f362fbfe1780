/*
 * Tests the launcher scene built by Program.BuildScene against a local HttpListener that serves
 * the bytes in Served by request path. Each test instance gets its own temporary data directory
 * and redirects standard output into a StringWriter, so tests can check what the stubs print.
 * RunUntil runs frames until a condition holds, which lets the coroutines and background downloads
 * finish. Parallel runs are disabled because standard output, Application.dataPath, PlayerLoop and
 * Served are all static and shared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LauncherTests
{
    /// <summary>
    /// Keyed by absolute request path. The constructor re-adds the common entries, because some
    /// tests remove or add entries.
    /// </summary>
    private static readonly Dictionary<string, byte[]> Served = new Dictionary<string, byte[]>();
    /// <summary>
    /// A static initializer, so one server is started per process and serves every test.
    /// </summary>
    private static readonly string Url = Listen();
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with an empty data
    /// directory.
    /// </summary>
    private readonly string dataPath = Directory.CreateTempSubdirectory().FullName;
    private readonly StringWriter output = new StringWriter();

    public LauncherTests()
    {
        Console.SetOut(output);
        Application.dataPath = dataPath;
        // With this content, the theory below expects a saved version 1.1 to show Button_Games and
        // 1.0 to show New_Versione_Mex.
        Served["/LauncherVersion.zip"] = Zip(("RizzMaker-main/LauncherVersion.txt", "0.9\n1.1"));
        // Archives nested inside the archive; the later asserts expect the launcher to unpack the
        // inner ones as well.
        Served["/RizzMaker-Test.zip"] = Zip(
            ("RizzMaker-Test/UnityDll.zip", Zip(("UnityPlayer.dll", "dll"))),
            ("RizzMaker-Test/RMLauncher.bat", "@echo off"),
            ("RizzMaker-Test/RMLauncher_Data/sharedassets0.assets.resS.zip", Zip(("sharedassets0.assets.resS", "assets"))),
            ("RizzMaker-Test/RizzMakerProgram_Data/sharedassets0.assets.resS.zip", Zip(("sharedassets0.assets.resS", "assets"))));
    }

    [Fact]
    public void SavedPlayerLoadsBackAndTruncatedSaveIsIgnored()
    {
        Player player = Saved("1.1", true);
        player.Version_Launcher = "0";
        player.New_Launcher = false;
        player.LoadPlayer();
        Assert.Equal(("1.1", true), (player.Version_Launcher, player.New_Launcher));

        // A save cut short. LoadPlayer must keep the values it already holds instead of failing or
        // overwriting them.
        File.WriteAllBytes(dataPath + "/rzz/player.rzz", new byte[] { 3, (byte)'1' });
        player.LoadPlayer();
        Assert.Equal(("1.1", true), (player.Version_Launcher, player.New_Launcher));
    }

    [Fact]
    public void FirstStartCreatesSaveAndShowsVersion()
    {
        RMLauncher launcher = Start("1.0");
        // Start runs in this first frame; the asserts need nothing else.
        PlayerLoop.RunFrame();
        Assert.Equal("1.0", SaveSystem.LoadPlayer().Version_Launcher);
        Assert.Contains("Resolution: 1920x1080 windowed", output.ToString());
        Assert.Equal("Current Version", launcher.Kb.text);
        Assert.Equal("1.0", launcher.Launcher_Version.text);
    }

    [Theory]
    [InlineData("1.1", "Button_Games")]
    [InlineData("1.0", "New_Versione_Mex")]
    public void VersionCheckShowsGamesOrNewVersionThenDeletesItsFiles(string saved, string shown)
    {
        RMLauncher launcher = Start(saved);
        RunUntil(() => launcher.Button_Games.activeSelf || launcher.New_Versione_Mex.activeSelf);
        Assert.Contains(shown + ": shown", output.ToString());
        // Once the check is done, both the downloaded archive and its unpacked text file must be
        // removed.
        RunUntil(() => !File.Exists(dataPath + "/RizzMaker-main/LauncherVersion.txt") && !File.Exists(dataPath + "/LauncherVersion.zip"));
    }

    [Fact]
    public void VersionCheckShowsNothingWhenNotFound()
    {
        Served.Remove("/LauncherVersion.zip");
        RMLauncher launcher = Start("1.0");
        // The stub's download handler writes the body even for a 404, so the file appears. The
        // sleep and the extra frame give the launcher time to react before the assert.
        RunUntil(() => File.Exists(dataPath + "/LauncherVersion.zip"));
        Thread.Sleep(100);
        PlayerLoop.RunFrame();
        Assert.False(launcher.Button_Games.activeSelf || launcher.New_Versione_Mex.activeSelf);
    }

    [Fact]
    public void DownloadNewVersionUnpacksAndSavesTheNewVersion()
    {
        RMLauncher launcher = Start("1.0");
        RunUntil(() => launcher.New_Versione_Mex.activeSelf);
        Program.Click(launcher, "DownloadNewVersion");
        RunUntil(() => SaveSystem.LoadPlayer().New_Launcher);
        Assert.True(launcher.Loading.gameObject.activeSelf);
        // Identity rotation has w = 1, so any other value shows the Loading image was turned.
        Assert.NotEqual(1f, launcher.Loading.rotation.w);
        Assert.Equal("1.1", SaveSystem.LoadPlayer().Version_Launcher);
        Assert.True(File.Exists(dataPath + "/temp/RizzMaker-Test/UnityPlayer.dll"));
        Assert.True(File.Exists(dataPath + "/temp/RizzMaker-Test/RMLauncher_Data/sharedassets0.assets.resS"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void NextStartFinishesTheUpdate(bool earlierUpdate)
    {
        Saved("1.1", true);
        // A leftover folder from an earlier update, which the next start must remove.
        if (earlierUpdate) Directory.CreateDirectory(dataPath + "/RMLauncher/RizzMaker-Test/old");
        RMLauncher launcher = Start("1.1");
        RunUntil(() => !SaveSystem.LoadPlayer().New_Launcher);
        Assert.False(Directory.Exists(dataPath + "/RMLauncher/RizzMaker-Test/old"));
        Assert.True(File.Exists(dataPath + "/RMLauncher/RizzMaker-Test/UnityPlayer.dll"));
        Assert.True(File.Exists(dataPath + "/RMLauncher/RizzMaker-Test/RizzMakerProgram_Data/sharedassets0.assets.resS"));
        Assert.Equal("Current Version", launcher.Kb.text);
    }

    [Fact]
    public void StartAfterUpdateCleansTempThenNextStartStillChecksVersion()
    {
        Directory.CreateDirectory(dataPath + "/temp/RizzMaker-Test");
        File.WriteAllText(dataPath + "/temp/RizzMaker-Test.zip", "old");
        Start("1.1");
        PlayerLoop.RunFrame();
        Assert.False(File.Exists(dataPath + "/temp/RizzMaker-Test.zip"));
        Assert.False(Directory.Exists(dataPath + "/temp/RizzMaker-Test"));

        // BuildScene clears the loop, so only this second scene runs.
        RMLauncher next = Start("1.1");
        RunUntil(() => next.Button_Games.activeSelf);
    }

    [Fact]
    public void EarlierLauncherDownloadsAndUnpacksBothArchives()
    {
        // temporaryCachePath lies in the system temp folder and persists between runs, so it is
        // emptied first.
        string temp = Application.temporaryCachePath + "/tempDownload";
        if (Directory.Exists(temp)) Directory.Delete(temp, true);
        Served["/RMLauncher.bat"] = Encoding.UTF8.GetBytes("@echo off");
        Served["/UnityDll.zip"] = Zip(("UnityPlayer.dll", "dll"));
        Served["/sharedassets0.assets.resS.zip"] = Zip(("sharedassets0.assets.resS", "assets"));
        RMLauncher current = Start("1.1");
        // Fields are set before the first frame so that Launcher's Start sees them.
        Launcher launcher = current.gameObject.AddComponent<Launcher>();
        launcher.Target = current.Target;
        launcher.downloadUrl = Url + "/RMLauncher.bat";
        launcher.progressBar = current.Patcher;
        launcher.Kb = current.Kb;
        launcher.Loading = current.Loading;
        PlayerLoop.RunFrame();
        launcher.StartDownload();
        RunUntil(() => File.Exists(temp + "/RizzMakerProgram_Data/sharedassets0.assets.resS"));
        Assert.True(File.Exists(temp + "/UnityPlayer.dll"));
    }

    [Fact]
    public void LinkButtonsOpenTheirOwnUrls()
    {
        // No dataPath argument is given, so the one set by the constructor stays.
        RMLauncher launcher = Program.BuildScene(new[] { "Web_Site=w", "News_1=n1", "News_2=n2", "Social_1=f", "Social_2=d", "Social_3=y" });
        // Instagram has no matching method, so it must print the "No button calls" line.
        foreach (string name in new[] { "WebSite", "News1", "News2", "Facebook", "Discord", "Youtube", "Instagram" }) Program.Click(launcher, name);
        // Carriage returns are removed so the expected text also matches Windows line endings.
        Assert.EndsWith("OpenURL: w\nOpenURL: n1\nOpenURL: n2\nOpenURL: f\nOpenURL: d\nOpenURL: y\nNo button calls Instagram\n", output.ToString().Replace("\r", ""));
    }

    private RMLauncher Start(string version)
    {
        return Program.BuildScene(new[] { "dataPath=" + dataPath, "Version_Launcher=" + version, "Download_Launch_Version=" + Url + "/LauncherVersion.zip", "Download_new_Launcher=" + Url + "/RizzMaker-Test.zip" });
    }

    private Player Saved(string version, bool newLauncher)
    {
        // AddComponent also registers this Player in the loop, but a later Start clears the loop,
        // so it only writes the save.
        Player player = new GameObject("Player").AddComponent<Player>();
        player.Version_Launcher = version;
        player.New_Launcher = newLauncher;
        Directory.CreateDirectory(dataPath + "/rzz");
        player.SavePlayer();
        return player;
    }

    private static void RunUntil(Func<bool> done)
    {
        // Polls every 5 ms and fails after 10 seconds.
        for (Stopwatch watch = Stopwatch.StartNew(); !done(); Thread.Sleep(5))
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "timed out");
            PlayerLoop.RunFrame();
        }
    }

    private static byte[] Zip(params (string Name, object Data)[] entries)
    {
        MemoryStream zip = new MemoryStream();
        // Disposing the archive writes its central directory, so ToArray must come after the using
        // block.
        using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create))
        {
            foreach ((string name, object data) in entries)
            {
                using Stream entry = archive.CreateEntry(name).Open();
                // A byte[] entry, such as a nested zip, is written as is; a string is written as
                // UTF-8.
                entry.Write(data as byte[] ?? Encoding.UTF8.GetBytes((string)data));
            }
        }
        return zip.ToArray();
    }

    private static string Listen()
    {
        // Port 0 makes the system pick a free loopback port, which HttpListener then binds.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(url + "/");
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                // Unknown paths get a 404 with an empty body.
                if (Served.TryGetValue(context.Request.Url.AbsolutePath, out byte[] body)) context.Response.OutputStream.Write(body);
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
        return url;
    }
}
