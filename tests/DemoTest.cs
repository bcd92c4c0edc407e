/*
 * Gives each test its own saved-data file under the temp folder and a demo session that prints
 * into a string writer. Start can seed that file and opens a new session. Run feeds commands,
 * fails on any recorded host error and returns only their output. Dispose deletes the file.
 * Parallel runs are off for the assembly because tests share static player state and scene-wide
 * object searches.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using ZENTAREN.Example;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZENTAREN.Tests
{
    // Each test starts the player on the example's demo scene with a fresh saved-data file of its own.
    public abstract class DemoTest : IDisposable
    {
        /// <summary>
        /// The GUID in N format makes the path unique for each test instance.
        /// </summary>
        protected readonly string PrefsPath = Path.Combine(Path.GetTempPath(), "zentaren-test-" + Guid.NewGuid().ToString("N") + ".txt");
        private StringWriter _output;
        private DemoSession _session;

        protected void Start(params string[] savedLines)
        {
            // With no lines the file is left as it is, so a second Start in one test restarts on
            // what the last session saved.
            if (savedLines.Length > 0)
            {
                File.WriteAllLines(PrefsPath, savedLines);
            }

            _output = new StringWriter();
            _session = new DemoSession(_output, PrefsPath, 1);
        }

        // Runs the commands and returns what they printed.
        protected string Run(params string[] commands)
        {
            _output.GetStringBuilder().Clear();

            foreach (string command in commands)
            {
                _session.Execute(command);
            }

            Assert.Empty(PlayerHost.Errors);

            return _output.ToString();
        }

        protected static T Find<T>(string name) where T : Component
        {
            foreach (T found in UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Include))
            {
                if (found.name == name)
                {
                    return found;
                }
            }

            return null;
        }

        // The number printed right after the given start of a shown line.
        protected static float Value(string shown, string lineStart)
        {
            // (?m) anchors the literal prefix at any line start, and invariant parsing keeps the
            // dot as the decimal point.
            Match match = Regex.Match(shown, "(?m)^" + Regex.Escape(lineStart) + "(-?[0-9.]+)");
            Assert.True(match.Success, "no line starting with " + lineStart);

            return float.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        public void Dispose()
        {
            File.Delete(PrefsPath);
        }
    }
}
