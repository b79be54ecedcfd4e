/*
 * Gives each test instance a new temporary folder and deletes it recursively on Dispose. Put
 * writes text to a relative path inside that folder, creating parent folders, and returns the full
 * path.
 */
namespace GalreDor.Tests.MetaFOAM;

/// <summary>A fresh folder for one test, deleted after it.</summary>
public abstract class TempFolder : IDisposable
{
    protected readonly string _dir = Directory.CreateTempSubdirectory("galredor").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    protected string Put(string relative, string text)
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }
}
