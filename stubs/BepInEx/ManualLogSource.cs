/*
 * Stand-in for BepInEx's log source: writes "[Level : Source] text" to the console and to
 * BepInEx/LogOutput.log under the working folder.
 */
using System;
using System.IO;

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        static readonly object s_lock = new();
        public string SourceName { get; } = sourceName;

        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        void Log(string level, object data)
        {
            var line = $"[{level,-7}: {SourceName}] {data}";
            lock (s_lock)
            {
                Console.WriteLine(line);
                Directory.CreateDirectory(Paths.BepInExRootPath);
                File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
            }
        }
    }
}
