// Stand-in for the Unity player (console): starts the game and runs it at 30 frames a second, reading
// typed lines: tree, click <path>, tap <path>, hold <path>, drag <path> <dx> <dy>, slide <path> <0..1>, type <path> [<text>], frames <n>, quit.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Player
{
    public static class Program
    {
        const double frameSeconds = 1.0 / 30.0;

        public static int Main(string[] args)
        {
            List<string> hostArgs = new List<string>(args);
            if (!hostArgs.Contains("--persistent"))
            {
                // PlayerPrefs (the game's settings) stay from one run to the next.
                hostArgs.Add("--persistent");
                hostArgs.Add(Path.Combine(Path.GetTempPath(), "bellanor-player"));
            }

            BlockingCollection<string> lines = new BlockingCollection<string>();
            Thread reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    lines.Add(line);
                }
                lines.CompleteAdding();
            });
            reader.IsBackground = true;

            Host.frameSleepMs = 0;
            Host.Start(hostArgs.ToArray());
            reader.Start();

            int waitFrames = 0;
            Stopwatch clock = Stopwatch.StartNew();
            double next = 0;

            try
            {
                while (true)
                {
                    // Typed lines are run only while no frames are owed, so after "frames 5" five
                    // Host.Frame calls pass before the next line is read. With no line waiting,
                    // one frame runs and the loop comes back here. The Unity player instead takes
                    // input from its devices each frame.
                    while (waitFrames == 0)
                    {
                        string line;
                        if (!lines.TryTake(out line))
                        {
                            // Once standard input has closed and every line read from it has been
                            // run, the player exits with 0, and Host.Stop still runs from the
                            // finally block; the Unity player takes no typed input and never ends
                            // this way.
                            if (lines.IsCompleted)
                            {
                                return 0;
                            }
                            break;
                        }
                        if (!Run(line.Trim(), ref waitFrames))
                        {
                            return 0;
                        }
                    }

                    Host.Frame();
                    if (UnityEngine.Engine.QuitRequested)
                    {
                        return 0;
                    }
                    if (waitFrames > 0)
                    {
                        --waitFrames;
                    }

                    next += frameSeconds;
                    double wait = next - clock.Elapsed.TotalSeconds;
                    if (wait > 0)
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(wait));
                    }
                    else if (wait < -1)
                    {
                        next = clock.Elapsed.TotalSeconds;
                    }
                }
            }
            finally
            {
                Host.Stop();
            }
        }

        // One typed line; false on quit.
        static bool Run(string line, ref int waitFrames)
        {
            if (line.Length == 0)
            {
                return true;
            }

            string[] parts = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            switch (parts[0])
            {
                case "quit":
                case "exit":
                    return false;

                case "tree":
                    Console.Write(Host.Tree());
                    Console.WriteLine(".");
                    break;

                case "click":
                    if (parts.Length < 2)
                    {
                        Console.WriteLine("usage: click <path>");
                    }
                    else
                    {
                        Console.WriteLine(Host.Click(line.Substring(line.IndexOf(' ') + 1).Trim()) ? "ok" : "not clickable");
                    }
                    break;

                case "tap":
                    if (parts.Length < 2)
                    {
                        Console.WriteLine("usage: tap <path>");
                    }
                    else
                    {
                        Console.WriteLine(Host.Tap(line.Substring(line.IndexOf(' ') + 1).Trim()) ? "ok" : "not tappable");
                    }
                    break;

                case "hold":
                    if (parts.Length < 2)
                    {
                        Console.WriteLine("usage: hold <path>");
                    }
                    else
                    {
                        Console.WriteLine(Host.Hold(line.Substring(line.IndexOf(" ") + 1).Trim(), 1.5f) ? "ok" : "nothing to hold");
                    }
                    break;

                case "drag":
                    float dx, dy;
                    string[] drag = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (drag.Length != 4 || !float.TryParse(drag[2], NumberStyles.Float, CultureInfo.InvariantCulture, out dx)
                        || !float.TryParse(drag[3], NumberStyles.Float, CultureInfo.InvariantCulture, out dy))
                    {
                        Console.WriteLine("usage: drag <path> <dx> <dy>");
                    }
                    else
                    {
                        Console.WriteLine(Host.Drag(drag[1], dx, dy) ? "ok" : "not draggable");
                    }
                    break;

                case "slide":
                    float at;
                    string[] slide = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (slide.Length != 3 || !float.TryParse(slide[2], NumberStyles.Float, CultureInfo.InvariantCulture, out at))
                    {
                        Console.WriteLine("usage: slide <path> <0..1>");
                    }
                    else
                    {
                        Console.WriteLine(Host.Slide(slide[1], at) ? "ok" : "no slider");
                    }
                    break;

                case "type":
                    // with no text after the path the field is emptied
                    if (parts.Length < 2)
                    {
                        Console.WriteLine("usage: type <path> [<text>]");
                    }
                    else
                    {
                        Console.WriteLine(Host.Type(parts[1], parts.Length > 2 ? parts[2] : "") ? "ok" : "no input field");
                    }
                    break;

                case "frames":
                    int n;
                    if (parts.Length < 2 || !int.TryParse(parts[1], out n) || n < 0)
                    {
                        Console.WriteLine("usage: frames <n>");
                    }
                    else
                    {
                        waitFrames = n;
                    }
                    break;

                default:
                    Console.WriteLine("commands: tree, click <path>, tap <path>, hold <path>, drag <path> <dx> <dy>, slide <path> <0..1>, type <path> [<text>], frames <n>, quit");
                    break;
            }
            return true;
        }
    }
}
