/*
 * Runs the launcher from the command line. BuildScene makes a Player and an RMLauncher that point
 * at each other, gives the launcher its UI objects and sets fields from name=value arguments. Main
 * then runs a frame about every 16 ms. A background thread queues each line read from standard
 * input, and after each frame Click turns every queued line into a call to the RMLauncher method
 * of that name. The loop stops when Application.Quit fires quitting, or when input has ended and
 * every queued click has been delivered.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

// Does Unity's part: builds the scene, runs the frames and delivers the button clicks typed on standard input.
public static class Program
{
    public static void Main(string[] args)
    {
        RMLauncher launcher = BuildScene(args);
        bool quit = false, inputEnded = false;
        Application.quitting += () => quit = true;
        ConcurrentQueue<string> clicks = new ConcurrentQueue<string>();
        // Console.ReadLine blocks, so it runs on its own thread. Being a background thread, it
        // does not keep the process alive once Main returns.
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;) clicks.Enqueue(line.Trim());
            inputEnded = true;
        }) { IsBackground = true }.Start();

        // Leftover clicks are still delivered after standard input closes; only an empty queue
        // plus ended input ends the loop.
        while (!quit && !(inputEnded && clicks.IsEmpty))
        {
            PlayerLoop.RunFrame();
            while (clicks.TryDequeue(out string name)) Click(launcher, name);
            Thread.Sleep(16);
        }
    }

    public static RMLauncher BuildScene(string[] args)
    {
        // Clearing first drops behaviours and coroutines from any earlier scene, so only this
        // scene's Start and Update run.
        PlayerLoop.Clear();
        Player player = new GameObject("Player").AddComponent<Player>();
        RMLauncher launcher = new GameObject("RMLauncher").AddComponent<RMLauncher>();
        launcher.Target = player.gameObject;
        player.Target = launcher.gameObject;
        launcher.Launcher_Version = new GameObject("Launcher_Version").AddComponent<Text>();
        launcher.Kb = new GameObject("Kb").AddComponent<Text>();
        launcher.Patcher = new GameObject("Patcher").AddComponent<Slider>();
        launcher.New_Versione_Mex = Hidden("New_Versione_Mex");
        launcher.Button_Games = Hidden("Button_Games");
        launcher.Loading = Hidden("Loading").transform;

        foreach (string arg in args)
        {
            // Only the first '=' splits, so a value may itself contain '=', as a URL query can.
            string[] pair = arg.Split('=', 2);
            if (pair[0] == "dataPath")
            {
                Application.dataPath = pair[1];
                continue;
            }
            // A field name is looked up on RMLauncher first and falls back to Player. The value is
            // set as a string, so the field must accept a string.
            object target = typeof(RMLauncher).GetField(pair[0]) != null ? launcher : player;
            FieldInfo field = target.GetType().GetField(pair[0]) ?? throw new ArgumentException("No field " + pair[0]);
            field.SetValue(target, pair[1]);
        }
        return launcher;
    }

    public static void Click(RMLauncher launcher, string name)
    {
        // DeclaredOnly keeps inherited members such as StartCoroutine from being clickable. Invoke
        // passes no arguments, so only parameterless methods work.
        MethodInfo method = typeof(RMLauncher).GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
        if (method == null) Console.WriteLine("No button calls " + name);
        else method.Invoke(launcher, null);
    }

    private static GameObject Hidden(string name)
    {
        GameObject hidden = new GameObject(name);
        hidden.SetActive(false);
        return hidden;
    }
}
