/*
 * Reads --prefs and --seed option pairs, starts a DemoSession that writes to standard output, then
 * passes it each standard-input line until input ends or Execute returns false, and returns 0.
 */
using System;
using System.Globalization;

namespace ZENTAREN.Example
{
    // The start: dotnet run --project example -- [--prefs FILE] [--seed N], then one command a line.
    public static class Program
    {
        public static int Main(string[] args)
        {
            string prefsPath = "zentaren-prefs.txt";
            int seed = 0;

            // Steps through the arguments two at a time, so an unknown name also skips the word
            // after it and a last unpaired word is ignored.
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--prefs")
                {
                    prefsPath = args[i + 1];
                }
                else if (args[i] == "--seed")
                {
                    seed = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
                }
            }

            var session = new DemoSession(Console.Out, prefsPath, seed);
            string line;

            while ((line = Console.ReadLine()) != null && session.Execute(line))
            {
            }

            return 0;
        }
    }
}
