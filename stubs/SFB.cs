// Stand-in for the native file dialog package (headless, no engine available): each panel prints
// its title on standard output and reads one path line from standard input; an empty line or the
// end of input cancels.
using System;

namespace SFB
{
    public static class StandaloneFileBrowser
    {
        /// <summary>One path, or an empty array on cancel.</summary>
        public static string[] OpenFilePanel(string title, string directory, string extension, bool multiselect)
        {
            string path = Ask(title);
            return path == "" ? new string[0] : new[] { path };
        }

        /// <summary>One path, or an empty string on cancel.</summary>
        public static string SaveFilePanel(string title, string directory, string defaultName, string extension)
        {
            return Ask(title);
        }

        private static string Ask(string title)
        {
            Console.Out.WriteLine(title);
            Console.Out.Flush();
            string line = Console.In.ReadLine();
            return line == null ? "" : line.TrimEnd('\r', '\n');
        }
    }
}
