// The Unity player's part: builds the scene, runs frames, and turns each line of standard input into what the user did.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        int t = Array.IndexOf(args, "--tokenize");
        if (t >= 0)
        {
            var tokenizer = new SimpleBPETokenizer();
            tokenizer.Load(args[t + 1], args[t + 2]);
            Console.WriteLine(string.Join(" ", tokenizer.Encode(args[t + 3])));
            return;
        }
        SceneBuilder.Build(args);
        EngineHost.Step();
        string line;
        while ((line = Console.In.ReadLine()) != null)
        {
            int comment = line.IndexOf('#');
            if (comment >= 0) line = line.Substring(0, comment);
            if (line.Trim().Length == 0) continue;
            try { PlayerInput.Execute(line); }
            catch (KeyNotFoundException e) { Debug.LogError(e.Message); } // an unknown object name
            catch (Exception e) { Debug.LogException(e); } // Unity logs what a handler throws and goes on
            EngineHost.Step();
        }
        EngineHost.RunFor(1f);
    }
}
