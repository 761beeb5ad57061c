/*
 * Reads debug.txt, resolved against the current directory, once, trimming each line, and lets
 * callers run an action for each loaded line that contains a given text.
 */
namespace CysaLiaLib.Utility
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    public class DebugTool
    {
        private static string filename = "debug.txt";
        private static List<string> debugInfos = null;

        private static bool init()
        {
            // Lines are cached after the first successful read; while the file is missing, each
            // call checks again and reports false.
            if (debugInfos != null)
            {
                return true;
            }
            if (!File.Exists(filename))
            {
                return false;
            }
            debugInfos = new List<string>();
            using (StreamReader sr = new StreamReader(filename, Encoding.Default))
            {
                while (!sr.EndOfStream)
                {
                    debugInfos.Add(sr.ReadLine().Trim());
                }
            }
            return true;
        }

        public static void DoIf(string condition, Action action)
        {
        }

        public static void DoWithParam(string condition, Action<string> action)
        {
            if (init())
            {
                foreach (string info in debugInfos)
                {
                    if (info.Contains(condition))
                    {
                        // Only lines with at least one space get the action, and the action
                        // receives the whole line; e.g. "sync 5" runs for condition "sync", while
                        // a bare "sync" line is skipped.
                        string[] parts = info.Split(new char[] { ' ' });
                        if (parts.Length >= 2)
                        {
                            action(info);
                        }
                    }
                }
            }
        }
    }
}
