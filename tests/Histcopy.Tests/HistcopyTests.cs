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
        Assert.Contains("3 個 ", tree.Log);
        Assert.Contains("のファイルをコピーしました。", tree.Log);
    }

    [Fact]
    public void NextRunKeepsHistoryAndMovesRenamedItems() {
        using var tree = new TestTree("keep.txt", "change.txt", "delete.txt", "deleted/x.txt", "moving/y.txt", "moving/zz.txt", "rename.txt", "skip.tmp");
        var histcopy = tree.Create();
        histcopy.Exclusion = @"\.tmp$";
        Assert.True(TestTree.Run(histcopy));

        tree.Write("change.txt", "新しい内容です");
        File.Delete(Path.Combine(tree.Source, "delete.txt"));
        Directory.Delete(Path.Combine(tree.Source, "deleted"), true);
        Directory.Move(Path.Combine(tree.Source, "moving"), Path.Combine(tree.Source, "moved"));
        File.Move(Path.Combine(tree.Source, "rename.txt"), Path.Combine(tree.Source, "renamed.txt"));
        Assert.True(TestTree.Run(histcopy));

        Assert.Equal("新しい内容です", File.ReadAllText(Path.Combine(tree.Destination, "change.txt")));
        Assert.Equal("change.txt の内容", File.ReadAllText(Path.Combine(tree.History, "change.txt")));
        Assert.Equal("delete.txt の内容", File.ReadAllText(Path.Combine(tree.History, "delete.txt")));
        Assert.Equal("deleted/x.txt の内容", File.ReadAllText(Path.Combine(tree.History, "deleted/x.txt")));
        Assert.False(File.Exists(Path.Combine(tree.Destination, "delete.txt")));
        Assert.False(Directory.Exists(Path.Combine(tree.Destination, "deleted")));
        Assert.False(Directory.Exists(Path.Combine(tree.Destination, "moving")));
        Assert.Equal("moving/zz.txt の内容", File.ReadAllText(Path.Combine(tree.Destination, "moved/zz.txt")));
        Assert.Equal("rename.txt の内容", File.ReadAllText(Path.Combine(tree.Destination, "renamed.txt")));
        Assert.Contains("1 個のディレクトリを移動しました。", tree.Log);
        Assert.Contains("1 個のファイルを移動しました。", tree.Log);
        Assert.DoesNotContain("moved/", tree.Log);
        Assert.DoesNotContain("renamed.txt", tree.Log);
        Assert.False(File.Exists(Path.Combine(tree.Destination, "skip.tmp")));
    }
}
