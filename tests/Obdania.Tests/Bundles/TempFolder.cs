namespace Obdania.Tests.Bundles;

/// <summary>A scratch folder deleted after the test, with a way to drop small files into it.</summary>
internal sealed class TempFolder : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("obdania-bundle-").FullName;

    public string PathOf(string relative) => Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>Writes <paramref name="length"/> bytes at a forward-slash path and returns the full path.</summary>
    public string Write(string relative, int length)
    {
        var path = PathOf(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, Enumerable.Repeat((byte)0xA5, length).ToArray());
        return path;
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
