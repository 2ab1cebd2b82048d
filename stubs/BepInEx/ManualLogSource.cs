// A plain stand-in for the BepInEx loader's log source, written from the plug-in's callers.
using System;

namespace BepInEx.Logging
{
    /// <summary>Writes each entry as one console line, "[Level  :Source] text", as the loader's console does.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
        public void LogDebug(object data) { Log("Debug", data); }

        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }
}
