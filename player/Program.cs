using System;
using UnityEngine;

/// <summary>
/// The start: builds the start scene, then runs one input command a line from stdin, each followed
/// by one frame, and prints what `dump` returns. End of input, `quit` or Application.Quit ends it.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        Player.Start(args);
        Host.Frame();
        string line;
        while (!Host.QuitRequested && (line = Console.ReadLine()) != null)
        {
            if (line.Trim() == "quit")
                break;
            string output = Player.Command(line);
            if (!string.IsNullOrEmpty(output))
                Console.Write(output);
        }
        // As Unity does on quitting, the scene goes: each OnDestroy runs (the options are saved).
        Host.Reset();
        return 0;
    }
}
