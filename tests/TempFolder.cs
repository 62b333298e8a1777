/*
 * Creates a uniquely named folder under the temp directory and deletes it, with its contents, on
 * dispose.
 */
using System;
using System.IO;

sealed class TempFolder : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public TempFolder() => Directory.CreateDirectory(Path);

    public void Dispose() => Directory.Delete(Path, true);
}
