/*
 * Gives each test its own source and destination under a unique temporary root and deletes the
 * whole root on dispose. Each file named to the constructor gets its own name followed by "の内容" as
 * its content. History and Log point at today's directory under .history in the default yyyy-MM-dd
 * format, and they read the clock each time they are used.
 */
namespace Histcopy.Tests;

/// <summary>
/// テストごとのSOURCEとDESTINATIONを一時ディレクトリに作る。
/// </summary>
internal sealed class TestTree : IDisposable {
    public readonly string Root = Path.Combine(Path.GetTempPath(), "histcopy-test-" + Guid.NewGuid().ToString("N"));
    public readonly string Source;
    public readonly string Destination;

    public TestTree(params string[] fileNames) {
        this.Source = Path.Combine(this.Root, "source");
        this.Destination = Path.Combine(this.Root, "destination");
        Directory.CreateDirectory(this.Source);
        Directory.CreateDirectory(this.Destination);
        foreach (var fileName in fileNames) {
            this.Write(fileName, $"{fileName} の内容");
        }
    }

    public string History => Path.Combine(this.Destination, ".history", DateTime.Now.ToString("yyyy-MM-dd"));

    public string Log => File.ReadAllText(Path.Combine(this.History, "histcopy-log.txt"));

    public void Write(string fileName, string content) {
        var path = Path.Combine(this.Source, fileName);
        // Creates parent directories, so nested names such as "sub/deep/c.txt" can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    public Histcopy Create() {
        return new Histcopy { SourceDirectoryName = this.Source, DestinationDirectoryName = this.Destination };
    }

    /// <summary>
    /// テストの同期コンテキストを避け、プログラムと同じくスレッドプールで実行する。
    /// </summary>
    public static bool Run(Histcopy histcopy, CancellationToken token = default) {
        // Blocks until the run ends and returns its result.
        return Task.Run(() => histcopy.Run(token)).Result;
    }

    public void Dispose() {
        Directory.Delete(this.Root, true);
    }
}
