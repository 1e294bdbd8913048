/*
 * Writes test result lines to a text file, replacing anything already there. The target is
 * CoopSession.TestOutputPath when that is non-empty; otherwise it is test-results/latest.txt under
 * the Mount and Blade II Bannerlord folder in the user's Personal folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TaleWorlds.Library;
using BannerlordTogether;
using Path = System.IO.Path;

namespace BannerlordTogether.Testing
{
    public static class TestResultLogger
    {
        public static void Write(IEnumerable<string> lines)
        {
            string path = GetPath();
            try
            {
                // Creates the folder first because WriteAllLines fails when the directory is
                // missing; a directory that already exists is left as it is.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllLines(path, lines);
            }
            catch (Exception ex)
            {
                // Directory and write failures are shown in game as a red message and not
                // rethrown, so a failed write does not interrupt the caller; errors from GetPath,
                // which runs before the try, are not caught here.
                InformationManager.DisplayMessage(new InformationMessage($"[BT TEST] Failed to write log: {ex.Message}", Color.ConvertStringToColor("#FF4444FF")));
            }
        }

        internal static string GetOutputPath() => GetPath();

        private static string GetPath()
        {
            if (!string.IsNullOrEmpty(CoopSession.TestOutputPath))
            {
                return CoopSession.TestOutputPath;
            }
            var basePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "Mount and Blade II Bannerlord"
            );
            return Path.Combine(basePath, "test-results", "latest.txt");
        }
    }
}
