/*
 * Runs Histcopy end to end over temporary trees and checks both the destination and the dated
 * history directory under .history. Each test builds a TestTree and runs once to fill the
 * destination. It then changes the source or the destination, runs again, and reads back file
 * contents, log text and verify.json. Run returns true for a plain run, and the verify test
 * expects false once corrupted copies had to be restored. ReadVerifyState reads the file name,
 * position and execution date that verify.json keeps between runs.
 */
using System.Text.Json;

namespace Histcopy.Tests;

public class HistcopyTests {
    [Fact]
    public void FirstRunCopiesTreeAndWritesLog() {
        using var tree = new TestTree("a.txt", "sub/b.txt", "sub/deep/c.txt");
        Directory.CreateDirectory(Path.Combine(tree.Source, "empty"));
        var histcopy = tree.Create();
        // 末尾の区切り文字があっても同じく動く
        histcopy.SourceDirectoryName = tree.Source + "/";
        histcopy.DestinationDirectoryName = tree.Destination + "/";

        Assert.True(TestTree.Run(histcopy));

        foreach (var name in new[] { "a.txt", "sub/b.txt", "sub/deep/c.txt" }) {
            Assert.Equal($"{name} の内容", File.ReadAllText(Path.Combine(tree.Destination, name)));
            Assert.Contains(name, tree.Log);
        }
        Assert.True(Directory.Exists(Path.Combine(tree.Destination, "empty")));
        // The count and the closing phrase are matched separately, so whatever the log writes
        // between them is not checked here.
        Assert.Contains("3 個 ", tree.Log);
        Assert.Contains("のファイルをコピーしました。", tree.Log);
    }

    [Fact]
    public void NextRunKeepsHistoryAndMovesRenamedItems() {
        using var tree = new TestTree("keep.txt", "change.txt", "delete.txt", "deleted/x.txt", "moving/y.txt", "moving/zz.txt", "rename.txt", "skip.tmp");
        var histcopy = tree.Create();
        // The pattern is matched against names, so skip.tmp is kept out of the destination on
        // every run.
        histcopy.Exclusion = @"\.tmp$";
        Assert.True(TestTree.Run(histcopy));

        // Between the two runs one file changes, one file and one directory are deleted, one
        // directory is moved and one file is renamed, so a single second run has to handle every
        // kind of change.
        tree.Write("change.txt", "新しい内容です");
        File.Delete(Path.Combine(tree.Source, "delete.txt"));
        Directory.Delete(Path.Combine(tree.Source, "deleted"), true);
        Directory.Move(Path.Combine(tree.Source, "moving"), Path.Combine(tree.Source, "moved"));
        File.Move(Path.Combine(tree.Source, "rename.txt"), Path.Combine(tree.Source, "renamed.txt"));
        Assert.True(TestTree.Run(histcopy));

        Assert.Equal("新しい内容です", File.ReadAllText(Path.Combine(tree.Destination, "change.txt")));
        // The copy that was replaced keeps its old content in today's history directory, and
        // deleted files end up there too.
        Assert.Equal("change.txt の内容", File.ReadAllText(Path.Combine(tree.History, "change.txt")));
        Assert.Equal("delete.txt の内容", File.ReadAllText(Path.Combine(tree.History, "delete.txt")));
        Assert.Equal("deleted/x.txt の内容", File.ReadAllText(Path.Combine(tree.History, "deleted/x.txt")));
        Assert.False(File.Exists(Path.Combine(tree.Destination, "delete.txt")));
        Assert.False(Directory.Exists(Path.Combine(tree.Destination, "deleted")));
        Assert.False(Directory.Exists(Path.Combine(tree.Destination, "moving")));
        // Only one file of the moved directory is checked, and it must carry its old content under
        // the new path.
        Assert.Equal("moving/zz.txt の内容", File.ReadAllText(Path.Combine(tree.Destination, "moved/zz.txt")));
        Assert.Equal("rename.txt の内容", File.ReadAllText(Path.Combine(tree.Destination, "renamed.txt")));
        Assert.Contains("1 個のディレクトリを移動しました。", tree.Log);
        Assert.Contains("1 個のファイルを移動しました。", tree.Log);
        // The new names must not appear anywhere in the log, so the move and the rename are
        // reported only through the move counts above.
        Assert.DoesNotContain("moved/", tree.Log);
        Assert.DoesNotContain("renamed.txt", tree.Log);
        Assert.False(File.Exists(Path.Combine(tree.Destination, "skip.tmp")));
    }

    [Fact]
    public void VerifyRestoresChangedCopiesWhereverTheyStand() {
        using var tree = new TestTree("a.txt", "b.txt", "c.txt");
        var histcopy = tree.Create();
        // Zero makes this run verify the whole destination rather than a slice of it.
        histcopy.VerifyCycleDays = 0;
        Assert.True(TestTree.Run(histcopy));

        // 最初と最後のファイルをサイズと更新日時を保ったまま壊す
        foreach (var name in new[] { "a.txt", "c.txt" }) {
            var path = Path.Combine(tree.Destination, name);
            var lastWriteTime = File.GetLastWriteTimeUtc(path);
            // Only the first character is replaced, keeping the length; for example "a.txt の内容"
            // becomes "X.txt の内容".
            File.WriteAllText(path, "X" + File.ReadAllText(path)[1..]);
            // The original timestamp is put back, so size and time alone cannot reveal the change
            // and only a content check can find it.
            File.SetLastWriteTimeUtc(path, lastWriteTime);
        }
        // The run reports false because copies had to be restored.
        Assert.False(TestTree.Run(histcopy));

        foreach (var name in new[] { "a.txt", "c.txt" }) {
            Assert.Equal($"{name} の内容", File.ReadAllText(Path.Combine(tree.Destination, name)));
            // The corrupted copy is kept in history before being replaced, e.g. "X.txt の内容" for
            // a.txt.
            Assert.Equal($"X{name[1..]} の内容", File.ReadAllText(Path.Combine(tree.History, name)));
        }
        Assert.Contains("2 個 ", tree.Log);
        Assert.Contains("のファイルを復元しました。", tree.Log);
    }

    [Fact]
    public void VerifyGoesOnFromWhereTheLastRunStopped() {
        using var tree = new TestTree("a.txt", "b.txt", "c.txt");
        var histcopy = tree.Create();
        // The first run uses the default cycle of 100 days, so verification covers only a few
        // bytes.
        Assert.True(TestTree.Run(histcopy));

        // 新しい転送先ではごく一部だけが検証される
        var (fileName, position, _) = this.ReadVerifyState(tree);
        Assert.Equal("a.txt", fileName);
        // Position is a byte offset inside a.txt, and it stays small because a fresh destination
        // spreads verification thinly.
        Assert.InRange(position, 1, 4);

        // 全体を検証すると続きから一周して同じ位置で止まる
        histcopy.VerifyCycleDays = 0;
        Assert.True(TestTree.Run(histcopy));
        var (nextFileName, nextPosition, _) = this.ReadVerifyState(tree);
        // After a full cycle the saved state wraps back to exactly the same file and offset.
        Assert.Equal(("a.txt", position), (nextFileName, nextPosition));
    }

    [Fact]
    public void CancelledRunCopiesNothingAndKeepsExecutionDate() {
        using var tree = new TestTree("a.txt");
        var histcopy = tree.Create();
        Assert.True(TestTree.Run(histcopy));
        var (_, _, executionDate) = this.ReadVerifyState(tree);

        tree.Write("new.txt", "新しいファイル");
        // The token is already cancelled, so the run must stop before copying; its result is not
        // checked.
        TestTree.Run(histcopy, new CancellationToken(true));

        Assert.False(File.Exists(Path.Combine(tree.Destination, "new.txt")));
        // The execution date in verify.json must be unchanged, so a cancelled run does not count
        // as a run.
        Assert.Equal(executionDate, this.ReadVerifyState(tree).Item3);
    }

    private (string, long, string) ReadVerifyState(TestTree tree) {
        // verify.json is stored directly under .history rather than in a dated directory.
        using var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(tree.Destination, ".history", "verify.json")));
        var root = json.RootElement;
        return (root.GetProperty("FileName").GetString()!, root.GetProperty("Position").GetInt64(), root.GetProperty("ExecutionDate").GetString()!);
    }
}
