/*
 * Stores tool paths and last-used locations as key=value lines in config.ini beside the
 * executable. Load starts from an empty object and fills only the keys it recognises, so a missing
 * or unreadable file gives all-null settings. Save rewrites the whole file from the current
 * properties, and both methods silently swallow I/O errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GhostUnpacker.Services
{
    public class AppConfig
    {
        public string Ghost64Path { get; set; }
        public string Ghost32Path { get; set; }
        public string GhostExpPath { get; set; }
        public string LastGhoPath { get; set; }
        public string LastExtractDir { get; set; }

        /// <summary>
        /// Built from the app's base directory, not the working directory, so the same file is used
        /// however the program is launched.
        /// </summary>
        private static string ConfigFilePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini");

        public static AppConfig Load()
        {
            var config = new AppConfig();
            try
            {
                if (!File.Exists(ConfigFilePath))
                {
                    return config;
                }

                string[] lines = File.ReadAllLines(ConfigFilePath, Encoding.UTF8);
                foreach (string line in lines)
                {
                    string trimmed = line.Trim();
                    // Blank lines and lines starting with # or ; are treated as comments and
                    // skipped.
                    if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("#") || trimmed.StartsWith(";"))
                        continue;

                    int idx = trimmed.IndexOf('=');
                    // idx > 0 skips lines with no '=' or with an empty key. Only the first '='
                    // splits the line, so "ghost64path = C:\x=y" sets Ghost64Path to "C:\x=y".
                    if (idx > 0)
                    {
                        string key = trimmed.Substring(0, idx).Trim();
                        string val = trimmed.Substring(idx + 1).Trim();

                        // Keys match without regard to case; a repeated key keeps its last value,
                        // and unknown keys are dropped.
                        if (key.Equals("Ghost64Path", StringComparison.OrdinalIgnoreCase)) config.Ghost64Path = val;
                        else if (key.Equals("Ghost32Path", StringComparison.OrdinalIgnoreCase)) config.Ghost32Path = val;
                        else if (key.Equals("GhostExpPath", StringComparison.OrdinalIgnoreCase)) config.GhostExpPath = val;
                        else if (key.Equals("LastGhoPath", StringComparison.OrdinalIgnoreCase)) config.LastGhoPath = val;
                        else if (key.Equals("LastExtractDir", StringComparison.OrdinalIgnoreCase)) config.LastExtractDir = val;
                    }
                }
            }
            catch { }
            return config;
        }

        public void Save()
        {
            try
            {
                var lines = new List<string>
                {
                    "# GhostUnpacker Pro Configuration",
                    "Ghost64Path=" + (Ghost64Path ?? ""),
                    "Ghost32Path=" + (Ghost32Path ?? ""),
                    "GhostExpPath=" + (GhostExpPath ?? ""),
                    "LastGhoPath=" + (LastGhoPath ?? ""),
                    "LastExtractDir=" + (LastExtractDir ?? "")
                };
                // Null properties are written as empty values, which Load reads back as empty
                // strings rather than null.
                File.WriteAllLines(ConfigFilePath, lines.ToArray(), Encoding.UTF8);
            }
            catch { }
        }
    }
}
