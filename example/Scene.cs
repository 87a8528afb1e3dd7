// The start: does Unity's part for the launcher and no more. It builds the launcher's scene and sets the
// inspector fields, runs the frames, hands typed clicks to the buttons' handlers while they are on
// screen and prints what the screen shows.
// Usage: Example SERVER_URL DATA_FOLDER [public] [staging]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;

/// <summary>
/// Every object the constructor builds goes into objects in build order. Frame runs the scripts in
/// that order and then reports any change in the registered views.
/// </summary>
public class Scene
{
    public readonly LoginPanel panel;
    public readonly LoginWindow loginWindow;
    public readonly LoginProcessingWindow loginProcessingWindow;
    public readonly AccessDeniedWindow accessDeniedWindow;
    public readonly DownloadWindow downloadWindow;
    public readonly OutOfDateWindow outOfDateWindow;
    public readonly PlayButton playButton;

    private readonly TextWriter screen;
    private readonly List<GameObject> objects = new List<GameObject>();
    /// <summary>
    /// Behaviours whose Start has already run. A component added later, such as a fade effect, gets
    /// its Start on the first frame in which it and its object are both active.
    /// </summary>
    private readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
    /// <summary>
    /// Each view maps a printed name to a function that reads the current value. shown keeps the
    /// last value printed, so the screen gets a line only when a value changes.
    /// </summary>
    private readonly Dictionary<string, Func<string>> views = new Dictionary<string, Func<string>>();
    private readonly Dictionary<string, string> shown = new Dictionary<string, string>();

    public Scene(string serverUrl, string dataPath, bool publicRelease, bool staging, TextWriter screen)
    {
        this.screen = screen;
        // These statics are set before any script runs, because a request reads the address when
        // it is built and the game launch reads the folder on a click. The folder is created so
        // that it exists from the start.
        LoginServerRequest.url = serverUrl;
        Application.dataPath = dataPath;
        Directory.CreateDirectory(dataPath);

        panel = Add<LoginPanel>("LoginPanel");
        loginWindow = Window<LoginWindow>("LoginWindow");
        loginProcessingWindow = Window<LoginProcessingWindow>("LoginProcessingWindow");
        accessDeniedWindow = Window<AccessDeniedWindow>("AccessDeniedWindow");
        downloadWindow = Window<DownloadWindow>("DownloadWindow");
        outOfDateWindow = Window<OutOfDateWindow>("OutOfDateWindow");
        playButton = Add<PlayButton>("PlayButton");
        // The play button's collider starts disabled, so a typed play is refused until some script
        // enables it. Its state is reported under the name PlayButton click.
        Collider collider = playButton.gameObject.AddComponent<Collider>();
        collider.enabled = false;
        views["PlayButton click"] = () => collider.enabled ? "enabled" : "disabled";
        playButton.gameObject.AddComponent<UIButton>();
        Hide(playButton.gameObject);

        panel.loginWindow = loginWindow;
        panel.loginProcessingWindow = loginProcessingWindow;
        panel.playButton = playButton;
        panel.downloadWindow = downloadWindow;
        panel.publicRelease = publicRelease;

        loginWindow.username = Add<UIInput>("Username");
        loginWindow.username.gameObject.AddComponent<DefaultWidget>();
        loginWindow.password = Add<UIInput>("Password");
        loginWindow.loginProcessingWindow = loginProcessingWindow;
        loginWindow.staging = staging;

        loginProcessingWindow.accessDenied = accessDeniedWindow;
        loginProcessingWindow.loginWindow = loginWindow;
        loginProcessingWindow.downloadWindow = downloadWindow;
        loginProcessingWindow.outOfDateWindow = outOfDateWindow;
        loginProcessingWindow.playButton = playButton;
        loginProcessingWindow.loginPath = "login";

        accessDeniedWindow.errorMessage = Label("Message");
        accessDeniedWindow.loginWindow = loginWindow;

        downloadWindow.progress = Label("Progress");
        downloadWindow.repair = Label("Repair");
        // Label registers a text view under Repair, but Hide then replaces it with a shown or
        // hidden view under the same name. The repair button is therefore reported by its
        // visibility, not by its text.
        downloadWindow.repair.text = "Repair";
        downloadWindow.repairButton = downloadWindow.repair.gameObject;
        Hide(downloadWindow.repairButton);
        downloadWindow.playButton = playButton;
        downloadWindow.loginWindow = loginWindow;
        downloadWindow.outOfDateWindow = outOfDateWindow;
        downloadWindow.loginPath = "login";
        downloadWindow.stagingPath = "staging";

        playButton.gamePath = "game.sh";

        // The starting values are recorded so that the first frame prints only what has changed
        // since construction.
        foreach (KeyValuePair<string, Func<string>> view in views)
            shown[view.Key] = view.Value();
    }

    private T Add<T>(string name) where T : Component, new()
    {
        GameObject gameObject = new GameObject(name);
        objects.Add(gameObject);
        return gameObject.AddComponent<T>();
    }

    private T Window<T>(string name) where T : Component, new()
    {
        T window = Add<T>(name);
        // Windows start transparent and inactive, so a fade-in climbs from alpha 0.
        window.gameObject.AddComponent<UISprite>().alpha = 0.0f;
        Hide(window.gameObject);
        return window;
    }

    private void Hide(GameObject gameObject)
    {
        gameObject.SetActive(false);
        views[gameObject.name] = () => gameObject.activeSelf ? "shown" : "hidden";
    }

    private UILabel Label(string name)
    {
        UILabel label = Add<UILabel>(name);
        views[name] = () => label.text;
        return label;
    }

    // One frame: Start once, then Update, on each enabled component of each active object.
    public void Frame(float deltaTime)
    {
        // Scripts read the frame's elapsed seconds from Time.deltaTime during Update, so it is set
        // before any of them runs.
        Time.deltaTime = deltaTime;
        foreach (GameObject gameObject in objects)
        {
            foreach (MonoBehaviour behaviour in gameObject.GetComponents<MonoBehaviour>())
            {
                // This is checked for each behaviour, not once per object. An Update that
                // deactivates its own object, as a finished fade-out does, stops the later
                // components on that object for this frame.
                if (!gameObject.activeSelf || !behaviour.enabled)
                    continue;
                if (started.Add(behaviour))
                    Call(behaviour, "Start");
                Call(behaviour, "Update");
            }
        }
        foreach (KeyValuePair<string, Func<string>> view in views)
        {
            string value = view.Value();
            if (shown[view.Key] != value)
                screen.WriteLine(view.Key + ": " + value);
            shown[view.Key] = value;
        }
    }

    private static void Call(MonoBehaviour behaviour, string method)
    {
        // Methods are looked up by name, private ones included, as Unity does. A behaviour without
        // the method is skipped.
        MethodInfo info = behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (info != null)
            info.Invoke(behaviour, null);
    }

    // A typed click, handed to the handler of its button while that button is on screen.
    public bool Type(string line)
    {
        // Runs of spaces are ignored. An empty line has no first word, matches no case and returns
        // false.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (words.FirstOrDefault())
        {
            // Exactly three words are required, so a name or password that contains a space cannot
            // be typed.
            case "login" when words.Length == 3 && loginWindow.gameObject.activeSelf:
                loginWindow.username.value = words[1];
                loginWindow.password.value = words[2];
                loginWindow.OnClickLogin();
                return true;
            case "cancel" when loginProcessingWindow.gameObject.activeSelf:
                loginProcessingWindow.Cancel();
                return true;
            case "back" when accessDeniedWindow.gameObject.activeSelf:
                accessDeniedWindow.Back();
                return true;
            case "repair" when downloadWindow.gameObject.activeSelf && downloadWindow.repair.gameObject.activeSelf:
                downloadWindow.OnRepair();
                return true;
            case "play" when playButton.gameObject.activeSelf && playButton.GetComponent<Collider>().enabled:
                playButton.OnClick();
                return true;
            // These two commands need no window on screen.
            case "logo":
                panel.OnClickLogo();
                return true;
            case "quit":
                panel.OnApplicationQuit();
                return true;
        }
        return false;
    }

    public static void Main(string[] args)
    {
        // The first two arguments are required. The words public and staging are matched anywhere
        // in the list.
        Scene scene = new Scene(args[0], Path.GetFullPath(args[1]), args.Contains("public"), args.Contains("staging"), Console.Out);
        ConcurrentQueue<string> typed = new ConcurrentQueue<string>();
        // Console input is read on its own background thread into a concurrent queue. The frame
        // loop never waits on ReadLine, and the reader does not keep the process alive.
        Thread input = new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
                typed.Enqueue(line);
        });
        input.IsBackground = true;
        input.Start();
        Stopwatch clock = Stopwatch.StartNew();
        while (true)
        {
            string line;
            // All lines typed since the last frame are handled before that frame runs.
            while (typed.TryDequeue(out line))
            {
                if (!scene.Type(line))
                    Console.WriteLine("Not on screen: " + line);
            }
            Thread.Sleep(20);
            // The time since the previous frame finished, about 20 ms plus any input handling,
            // becomes this frame's deltaTime.
            scene.Frame((float)clock.Elapsed.TotalSeconds);
            clock.Restart();
        }
    }
}
