/*
 * Saves files so that a crash leaves either the old or the new content. Text takes a per-path lock
 * and backs up good JSON to .previous, then Write swaps in a flushed temporary file.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace VelmeVel.Player;

public static class DurableFiles
{
    public static IDisposable Lock(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var end = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            // Opening the .lock file with no sharing excludes other writers, in any process. It is
            // retried every 25 ms for up to 10 seconds, after which the IOException escapes.
            try { return new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (DateTime.UtcNow < end) { Thread.Sleep(25); }
        }
    }
    public static void Write(string path, byte[] bytes)
    {
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                output.Write(bytes);
                output.Flush(true);
            }
            // File.Replace swaps the flushed temporary file over the target in one step; the
            // finally removes the temporary file if no swap happened.
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    public static void Text(string path, string value)
    {
        using var _ = Lock(path);
        if (path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            using var next = JsonDocument.Parse(value);
            if (next.RootElement.ValueKind == JsonValueKind.Null) throw new JsonException("Null cache");
            if (File.Exists(path))
            {
                // Only an old file that parses as non-null JSON becomes .previous, so a damaged
                // file never overwrites the last good backup.
                try { using var old = JsonDocument.Parse(File.ReadAllText(path)); if (old.RootElement.ValueKind != JsonValueKind.Null) Write(path + ".previous", File.ReadAllBytes(path)); }
                catch (JsonException) { }
            }
        }
        Write(path, Encoding.UTF8.GetBytes(value));
    }
}
