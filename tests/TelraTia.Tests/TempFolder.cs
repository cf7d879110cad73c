/*
 * Makes a uniquely named folder under the system temp path, writes files into it and deletes the
 * whole folder on Dispose.
 */
using System;
using System.IO;

namespace TelraTia.Tests;

public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// System.IO.Path is written out in full here because this property's name is Path.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "telratia-" + Guid.NewGuid().ToString("N"));

    public TempFolder() => Directory.CreateDirectory(Path);

    /// <summary>
    /// Creates any missing parent folders, writes the content ("veri" by default) and returns the
    /// full path.
    /// </summary>
    public string File(string relativePath, string content = "veri")
    {
        string full = System.IO.Path.Combine(Path, relativePath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        System.IO.File.WriteAllText(full, content);
        return full;
    }

    public void Dispose()
    {
        // An IOException, such as a file still held open, is ignored so that cleanup does not fail
        // a test; other exceptions still propagate.
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
