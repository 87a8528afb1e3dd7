/*
 * Runs the launcher's scene, and in the last two tests the Example program, against LoginServer on
 * loopback, with each test getting fresh temporary content and data folders. The constructor picks
 * a free port and copies the shipped content tree. Serve starts the server once, and Start builds
 * a new Scene over the same data folder, much like relaunching. RunUntil then runs frames until
 * the test's condition holds. The assembly attribute runs tests one at a time, since RequestTests
 * also assigns the static LoginServerRequest.url.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The launcher's jobs, through the scene that example/ builds, against the server stand-in on 127.0.0.1.
public class LauncherTests : IDisposable
{
    /// <summary>
    /// The server's editable copy of the content: tests patch files, delete them, or add a
    /// ".unreleased" marker here without touching the shipped tree.
    /// </summary>
    private readonly string content = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Passed to the scene as its data path; the launcher's installed files are expected under
    /// data/PwnAdventure3, as Client shows.
    /// </summary>
    private readonly string data = Directory.CreateTempSubdirectory().FullName;
    private readonly string url;
    private readonly int port;
    /// <summary>
    /// Stays null until Serve, so tests that never call it find nothing listening at url.
    /// </summary>
    private HttpListener server;
    private Scene scene;
    private Process launcher;

    public LauncherTests()
    {
        // Binding port 0 lets the system choose a free port, which is released at once so
        // LoginServer can bind it.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        url = "http://127.0.0.1:" + port + "/";
        // The shipped content sits beside the LoginServer stub; GetRelativePath keeps subfolders
        // such as manifest/ and login/ in the copy.
        string shipped = Path.Combine(Root(), "stubs", "LoginServer", "content");
        foreach (string file in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(content, Path.GetRelativePath(shipped, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
    }

    public void Dispose()
    {
        // Closing the listener makes its IsListening loop end; the process exists only after
        // Launch.
        server?.Close();
        launcher?.Kill();
    }

    /// <summary>
    /// CallerFilePath fills in this source file's path, and two GetDirectoryName calls climb from
    /// tests/LauncherTests.cs to the repository folder.
    /// </summary>
    private static string Root([CallerFilePath] string source = "")
    {
        return Path.GetDirectoryName(Path.GetDirectoryName(source));
    }

    private void Serve(int apiVersion = 1)
    {
        // A later call keeps the running listener, along with the apiVersion it started with.
        server = server ?? LoginServer.Start(port, content, "player", "secret", apiVersion);
    }

    private void Start(bool publicRelease, bool staging = false)
    {
        scene = new Scene(url, data, publicRelease, staging, TextWriter.Null);
    }

    /// <summary>
    /// The condition is checked before each frame, so if it already holds no frame runs; scene.Type
    /// returns a bool, so RunUntil(() =&gt; scene.Type(...)) keeps running frames until the command
    /// is taken. With the default 0.05, the 2000-frame limit covers 100 s of game time.
    /// </summary>
    private void RunUntil(Func<bool> done, float deltaTime = 0.05f)
    {
        for (int frame = 0; !done(); frame++)
        {
            Assert.True(frame < 2000, "timed out");
            scene.Frame(deltaTime);
            Thread.Sleep(5);
        }
    }

    /// <summary>
    /// This is a substring test, so "Ready to play." also matches "Download complete.\nReady to
    /// play.".
    /// </summary>
    private bool Shows(string text)
    {
        return scene.downloadWindow.progress.text.Contains(text);
    }

    private string Client(string file)
    {
        return Path.Combine(data, "PwnAdventure3", file);
    }

    /// <summary>
    /// Reads the plain file as the server currently has it, for example "manifest/data.txt".
    /// </summary>
    private string Served(string file)
    {
        return File.ReadAllText(Path.Combine(content, file));
    }

    [Fact]
    public void PublicReleaseDownloadsTheFilesAndEnablesPlay()
    {
        // The server asks no credentials for the "manifest" path, so a public start expects that
        // folder's files.
        Serve();
        Start(true);
        RunUntil(() => Shows("Download complete.\nReady to play."));
        Assert.Equal(Served("manifest/data.txt"), File.ReadAllText(Client("data.txt")));
        Assert.True(scene.playButton.GetComponent<Collider>().enabled);
    }

    [Fact]
    public void RefusedLoginShowsTheMessageAndBackReturnsToLogin()
    {
        Serve();
        Start(false);
        // "wrong" differs from the "secret" given to Serve, so the server returns result false
        // with exactly the message checked below.
        RunUntil(() => scene.Type("login player wrong"));
        RunUntil(() => scene.accessDeniedWindow.gameObject.activeSelf);
        Assert.Equal("Invalid username or password.", scene.accessDeniedWindow.errorMessage.text);
        RunUntil(() => scene.Type("back"));
        RunUntil(() => scene.loginWindow.gameObject.activeSelf && !scene.accessDeniedWindow.gameObject.activeSelf);
    }

    [Theory]
    [InlineData(false, "login")]
    [InlineData(true, "staging")]
    public void LoginDownloadsTheFilesOfItsPath(bool staging, string path)
    {
        Serve();
        Start(false, staging);
        RunUntil(() => scene.Type("login player secret"));
        RunUntil(() => Shows("Ready to play."));
        Assert.Equal(Served(path + "/data.txt"), File.ReadAllText(Client("data.txt")));
        Assert.True(scene.playButton.gameObject.activeSelf);
    }

    [Fact]
    public void CancelReturnsToTheLoginWindow()
    {
        Serve();
        Start(false);
        RunUntil(() => scene.Type("login player secret"));
        RunUntil(() => scene.Type("cancel"));
        RunUntil(() => scene.loginWindow.gameObject.activeSelf && !scene.loginProcessingWindow.gameObject.activeSelf);
        // Runs 20 more frames, one second of game time, to check that no late reply opens the
        // download window after cancel.
        for (int frame = 0; frame < 20; frame++)
            scene.Frame(0.05f);
        Assert.False(scene.downloadWindow.gameObject.activeSelf);
    }

    [Fact]
    public void ASecondRunFetchesOnlyWhatChanged()
    {
        Serve();
        Start(true);
        RunUntil(() => Shows("Ready to play."));
        Start(true);
        RunUntil(() => Shows("Client is up to date."));
        // The server rereads content on each request, so the third run is served a changed
        // data.txt and no game.sh. The test expects the client to fetch the change and delete the
        // dropped file.
        File.WriteAllText(Path.Combine(content, "manifest", "data.txt"), "Patched.");
        File.Delete(Path.Combine(content, "manifest", "game.sh"));
        Start(true);
        RunUntil(() => Shows("Download complete."));
        Assert.Equal("Patched.", File.ReadAllText(Client("data.txt")));
        Assert.False(File.Exists(Client("game.sh")));
    }

    [Fact]
    public void APreloadedBuildWaitsThenUnlocksOnceReleased()
    {
        // While this marker exists, the server sends released false and "preload" in place of
        // every key.
        File.WriteAllText(Path.Combine(content, "manifest.unreleased"), "");
        Serve();
        Start(true);
        RunUntil(() => Shows("Preload complete.\nWaiting for release..."));
        Assert.True(File.Exists(Client("data.txt.preload")));
        Assert.False(scene.playButton.GetComponent<Collider>().enabled);
        File.Delete(Path.Combine(content, "manifest.unreleased"));
        // A step of 1.0 moves game time twenty times faster, to reach the launcher's next check
        // after release.
        RunUntil(() => Shows("Decryption complete."), 1.0f);
        Assert.Equal(Served("manifest/data.txt"), File.ReadAllText(Client("data.txt")));
        Assert.False(File.Exists(Client("data.txt.preload")));
    }

    [Fact]
    public void RepairRestoresADamagedFile()
    {
        Serve();
        Start(true);
        RunUntil(() => Shows("Ready to play."));
        File.WriteAllText(Client("data.txt"), "Damaged.");
        Assert.True(scene.Type("repair"));
        RunUntil(() => Shows("Download complete."));
        Assert.Equal(Served("manifest/data.txt"), File.ReadAllText(Client("data.txt")));
    }

    [Fact]
    public void AFileThatCantBeWrittenShowsTheErrorAndOffersRepair()
    {
        // A folder standing where data.txt would be written makes writing the file fail.
        Directory.CreateDirectory(Client("data.txt"));
        Serve();
        Start(true);
        RunUntil(() => Shows("Error: Error writing data.txt"));
        Assert.True(scene.downloadWindow.repair.gameObject.activeSelf);
    }

    [Fact]
    public void AWrongApiVersionShowsOutOfDate()
    {
        // The server reports api_version 2 to the "version" request.
        Serve(2);
        Start(true);
        RunUntil(() => scene.outOfDateWindow.gameObject.activeSelf);
        Assert.False(scene.playButton.gameObject.activeSelf);
        Assert.False(scene.downloadWindow.gameObject.activeSelf);
    }

    [Fact]
    public void NoServerShowsTheContactErrorAndOffersRepair()
    {
        Start(true);
        RunUntil(() => Shows("Error: Failed to contact download server."));
        Assert.True(scene.downloadWindow.repair.gameObject.activeSelf);
    }

    private void Launch()
    {
        // Example sits in the test output folder; redirecting both streams lets the test type
        // commands and read what it prints.
        ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Example"), url + " " + data + " public");
        start.RedirectStandardInput = true;
        start.RedirectStandardOutput = true;
        launcher = Process.Start(start);
    }

    private void ReadUntil(string text)
    {
        // Reading runs on a task so a blocked ReadLine cannot stall the test past 20 s; a null
        // result means the output ended before the text appeared.
        Task<string> reading = Task.Run(() =>
        {
            string line;
            while ((line = launcher.StandardOutput.ReadLine()) != null && !line.Contains(text))
            {
            }
            return line;
        });
        Assert.True(reading.Wait(20000) && reading.Result != null, "not shown: " + text);
    }

    [Fact]
    public void PlayStartsTheGame()
    {
        Serve();
        Launch();
        ReadUntil("Ready to play.");
        launcher.StandardInput.WriteLine("play");
        ReadUntil("Pwn Adventure 3 started.");
    }

    [Fact]
    public void TheStartOpensTheLogoSiteAndQuits()
    {
        // No server is needed here: the stub's Application.OpenURL prints "Opening " plus the
        // address, which ReadUntil matches.
        Launch();
        launcher.StandardInput.WriteLine("logo");
        ReadUntil("Opening http://www.logo-site.example/");
        launcher.StandardInput.WriteLine("quit");
        Assert.True(launcher.WaitForExit(20000));
    }
}
