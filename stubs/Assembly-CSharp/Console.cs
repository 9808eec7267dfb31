// A stand-in for the game's developer console (CommandConsole), not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

// The in-game console: commands are registered by name and run from a typed line.
public class CommandConsole : MonoBehaviour
{
    public static CommandConsole instance;

    // Raised for every logged line, so whatever shows the console can print it.
    public static event Action<string> LineLogged;

    public List<string> logLines = new List<string>();

    readonly Dictionary<string, Action<string[]>> commands =
        new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);

    void Awake()
    {
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Needs the console to exist. Registering a name again replaces its handler.
    public static void BuildCommand(string command, Action<string[]> action)
    {
        instance.commands[command] = action;
    }

    public static void Log(string text)
    {
        if (instance != null) instance.logLines.Add(text);
        LineLogged?.Invoke(text);
    }

    // The first word names the command; the words after it are its arguments.
    public void ExecuteCommand(string line)
    {
        string[] words = (line ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (!commands.TryGetValue(words[0], out Action<string[]> action))
        {
            Log("Unknown command: " + words[0]);
            return;
        }
        string[] args = new string[words.Length - 1];
        Array.Copy(words, 1, args, 0, args.Length);
        // A failing command is reported on the console rather than stopping the game.
        try
        {
            action(args);
        }
        catch (Exception e)
        {
            Log("Error in " + words[0] + ": " + e.Message);
        }
    }
}
