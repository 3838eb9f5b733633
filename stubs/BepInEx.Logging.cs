// Stand-in for BepInEx 5's log source (BepInEx.Logging), which no registry serves: writes each
// line to the console as the loader's console does.
using System;

namespace BepInEx.Logging;

public class ManualLogSource {
    public ManualLogSource(string sourceName) {
        SourceName = sourceName;
    }

    public string SourceName { get; }

    public void LogInfo(object data) => Write("Info", data);
    public void LogWarning(object data) => Write("Warning", data);
    public void LogError(object data) => Write("Error", data);

    private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
}
