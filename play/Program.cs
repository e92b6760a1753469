using System;
using UnityEngine;

namespace Highway.Play
{
    // The host program's part: builds the main scene (build index 0) and drives the engine loop
    // from commands read on standard input. Debug output goes to standard error.
    public static class Program
    {
        public static void Main(string[] args)
        {
            Engine.Reset();
            MainScene.Register();
            Engine.LoadScene(0);
            CommandShell.Run(Console.In, Console.Out);
        }
    }
}
