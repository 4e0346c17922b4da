namespace AuPropMonFull;

/// <summary>
/// Where the program keeps its data and logs: beside the executable when that folder is writable
/// (a portable install; the package check leaves root-level data/ and logs/ out of the manifest),
/// otherwise in a folder of its own under the user's local application data.
/// </summary>
internal static class AppDataPaths
{
    private static readonly (string Data, string Logs) Folders = Choose();

    internal static string DataDirectory => Folders.Data;

    internal static string LogDirectory => Folders.Logs;

    private static (string Data, string Logs) Choose()
    {
        if (TryPreparePortableStorage(AppContext.BaseDirectory, out var data, out var logs))
            return (data, logs);
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AuPropMon");
        return (Path.Combine(root, "data"), Path.Combine(root, "logs"));
    }

    /// <summary>
    /// Creates applicationRoot/data and applicationRoot/logs and proves each writable with a probe
    /// file that is deleted again. Any failure, such as a file in the way, gives false.
    /// </summary>
    internal static bool TryPreparePortableStorage(string applicationRoot, out string dataDirectory, out string logDirectory)
    {
        dataDirectory = Path.Combine(Path.GetFullPath(applicationRoot), "data");
        logDirectory = Path.Combine(Path.GetFullPath(applicationRoot), "logs");
        try
        {
            foreach (var directory in new[] { dataDirectory, logDirectory })
            {
                Directory.CreateDirectory(directory);
                var probe = Path.Combine(directory, $".write-test-{Guid.NewGuid():N}");
                File.WriteAllText(probe, "");
                File.Delete(probe);
            }
            return true;
        }
        catch
        {
            return false;
        }
    }
}
