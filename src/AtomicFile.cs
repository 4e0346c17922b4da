using System.Text;

namespace AuPropMonFull;

/// <summary>
/// Writes a file whole or not at all: the content goes to "&lt;target&gt;.tmp-&lt;unique&gt;" in the
/// target's folder, which is then moved over the target. A failed write removes its temporary
/// file; StorageMaintenance removes any that a crash leaves behind.
/// </summary>
internal static class AtomicFile
{
    internal static void WriteAllText(string path, string contents)
    {
        var temporary = TemporaryPath(path);
        try
        {
            File.WriteAllText(temporary, contents, new UTF8Encoding(false));
            MoveOver(temporary, path);
        }
        finally
        {
            TryDelete(temporary);
        }
    }

    internal static Task WriteAllTextAsync(string path, string contents) =>
        WriteAllBytesAsync(path, new UTF8Encoding(false).GetBytes(contents));

    internal static async Task WriteAllBytesAsync(string path, byte[] bytes)
    {
        var temporary = TemporaryPath(path);
        try
        {
            await File.WriteAllBytesAsync(temporary, bytes);
            MoveOver(temporary, path);
        }
        finally
        {
            TryDelete(temporary);
        }
    }

    // On Windows the move is refused while another write's move holds the target for an instant,
    // so it is tried a few times; the last refusal is thrown.
    private static void MoveOver(string temporary, string path)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                File.Move(temporary, path, overwrite: true);
                return;
            }
            catch (Exception error) when (error is UnauthorizedAccessException or IOException && attempt < 5)
            {
                Thread.Sleep(20 * attempt);
            }
        }
    }

    private static string TemporaryPath(string path) => $"{Path.GetFullPath(path)}.tmp-{Guid.NewGuid():N}";

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }
}
