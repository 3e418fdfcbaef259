// The start: registers the app's scenes, loads the first one and plays the user's input lines from standard input.
// Settings are options (a bare first argument would be taken by the app as a file to open):
//   --data DIR (env DATA_FOLDER, default ./data)  --backend URL (env BACKEND_URL)  --frames N (frames to run after the input ends)
using System;
using System.IO;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string data = Environment.GetEnvironmentVariable("DATA_FOLDER") ?? "./data";
            string backend = Environment.GetEnvironmentVariable("BACKEND_URL") ?? Scenes.DefaultBackendUrl;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--data") data = args[i + 1];
                else if (args[i] == "--backend") backend = args[i + 1];
                else if (args[i] == "--frames") Player.FrameCap = int.Parse(args[i + 1]);
                else { Console.Error.WriteLine("usage: Example [--data DIR] [--backend URL] [--frames N] < actions"); return 2; }
            }
            Scenes.Boot(Path.GetFullPath(data), backend);
            Player.Run(Console.In, Console.Out);
            return 0;
        }
    }
}
