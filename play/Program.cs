/*
 * Starts a named scene and then drives it from standard input, one command per line. Main picks
 * the scene from the arguments and hands it to Scenes.Boot. It then reads lines until end of input
 * or "quit" and passes each one to Run. Run splits a line into a verb and arguments and calls the
 * matching Host method. A failing command only prints its message, so a script keeps going.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;

namespace Play
{
    // The start: does the Unity player's part. Loads the scene named on the command line (default
    // Universe), then turns one command a line from standard input into frames and input.
    public static class Program
    {
        public static void Main(string[] args)
        {
            string scene = "Universe";
            // The first argument not starting with '-' becomes the scene. "-bralenoTripUrl" skips
            // the value after it, so for ["-bralenoTripUrl", "/x", "NativeCity"] the scene is
            // NativeCity, not "/x".
            for (int i = 0; i < args.Length; i++)
                if (args[i] == "-bralenoTripUrl") i++;
                else if (!args[i].StartsWith("-")) { scene = args[i]; break; }
            Scenes.Boot(scene);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                // Blank lines and lines starting with '#' are skipped, so an input script can
                // carry comments.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line == "quit") break;
                // A missing argument, a bad number or an unknown key name throws inside Run and is
                // reported here.
                try { Run(line); }
                catch (Exception e) { Console.WriteLine("command failed: " + e.Message); }
            }
        }

        /// <summary>
        /// Uses the invariant culture, so "0.5" parses the same under any locale. Callers that cast
        /// to int truncate: "frames 2.9" gives 2.
        /// </summary>
        static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        static void Run(string line)
        {
            int space = line.IndexOf(' ');
            // Splits at the first space: "key W+LeftShift 3" gives verb "key", rest "W+LeftShift
            // 3" and parts ["W+LeftShift", "3"].
            string verb = space < 0 ? line : line.Substring(0, space), rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            var parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (verb)
            {
                case "frames": Host.Frames((int)Number(parts[0])); break;
                case "seconds": Host.Seconds(Number(parts[0])); break;
                // Key names joined by '+' are parsed case-insensitively into KeyCode values. The
                // optional second number defaults to 1.
                case "key": Host.Key(parts[0].Split('+').Select(k => Enum.Parse<KeyCode>(k, true)).ToArray(), parts.Length > 1 ? (int)Number(parts[1]) : 1); break;
                // click and type take the whole rest of the line, so a button name may contain
                // spaces.
                case "click": if (!Host.Click(rest)) Console.WriteLine("no button: " + rest); break;
                case "type": if (!Host.Type(rest)) Console.WriteLine("no input field"); break;
                case "pointer": Host.Pointer(Number(parts[0]), Number(parts[1])); break;
                case "mouse": Host.Mouse(parts.Length > 0 ? (int)Number(parts[0]) : 0, parts.Length > 1 ? parts[1] : null); break;
                // Two numbers give one point. Four give a second point as well; otherwise the
                // second point is null.
                case "touch": Host.Touch(new Vector2(Number(parts[0]), Number(parts[1])), parts.Length > 3 ? new Vector2(Number(parts[2]), Number(parts[3])) : (Vector2?)null); break;
                case "scroll": Host.Scroll(Number(parts[0])); break;
                case "where": Console.WriteLine(Host.Where()); break;
                case "screen": foreach (var l in Host.ScreenLines()) Console.WriteLine(l); break;
                default: Console.WriteLine("unknown command: " + verb); break;
            }
        }
    }
}
