// Does the part of the desktop gadget that creates the two COM classes: it drives them from
// commands read from standard input, one a line.
using System;
using AutoUpdate;
using GadgetLyric;

namespace GadgetHost
{
    class Program
    {
        static void Main()
        {
            Update update = new Update();
            AnalysisLyric lyric = new AnalysisLyric();
            // Events from the lyric timer are printed as they arrive, alongside the command
            // output.
            lyric.LyricEvent += command => Console.WriteLine("event " + command);
            lyric.ConsoleLyricEvent += (startTime, text, length, index, flag) =>
                Console.WriteLine("line " + startTime + " #" + index + " +" + length + " " + text);

            string line;
            // The loop ends at end of input, where ReadLine returns null, or at a line that trims
            // to "quit".
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // A count of 2 keeps the rest of the line, spaces included, as one argument: "load
                // my song.lrc" gives the argument "my song.lrc".
                string[] words = line.Trim().Split(new[] { ' ' }, 2);
                // A command with no argument gets "".
                string argument = words.Length > 1 ? words[1] : "";
                switch (words[0])
                {
                    case "update":
                        // Expects three space-separated words: install path, name and version.
                        // Fewer words make parts[1] or parts[2] throw.
                        string[] parts = argument.Split(' ');
                        update.StartUpdate(parts[0], parts[1], parts[2]);
                        break;
                    case "close": update.Close(); break;
                    case "load": lyric.LoadLyric(argument); break;
                    case "play": lyric.Play(); break;
                    case "pause": lyric.Pause(); break;
                    case "stop": lyric.Stop(); break;
                    // The argument uses the lyric time units, hundredths of a second; text that is
                    // not a number makes Convert.ToInt32 throw.
                    case "seek": lyric.SetTime(Convert.ToInt32(argument)); break;
                    case "lyrics":
                        foreach (Lyric l in lyric.GetLyrics)
                        {
                            Console.WriteLine(l.StartTime + " " + l.LyricText);
                        }
                        break;
                    // A blank line, or one with only spaces, gives words[0] == "" and does
                    // nothing.
                    case "": break;
                    default: Console.WriteLine("unknown command: " + words[0]); break;
                }
            }
        }
    }
}
