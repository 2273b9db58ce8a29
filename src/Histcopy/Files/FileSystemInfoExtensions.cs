/*
 * Extension helpers for file system entries: following links to their final file, copying only the
 * read-only, hidden and system flags, deriving a path relative to a root, and moving an entry to
 * the same relative place under another root, adding numbered suffixes to names that collide.
 */
namespace Histcopy.Files;

internal static class FileExtensions {
    private const FileAttributes Mask = FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System;

    public static FileInfo ToLinked(this FileInfo file) {
        // A null result, or a target that is a directory rather than a file, falls back to the
        // original entry.
        return file.ResolveLinkTarget(true) as FileInfo ?? file;
    }

    public static FileAttributes GetMainAttributes(this FileSystemInfo fsi) {
        return fsi.Attributes & Mask;
    }

    public static void SetMainAttributes(this FileSystemInfo fsi, FileAttributes attributes) {
        // Attribute bits outside Mask keep their current values.
        fsi.Attributes = (fsi.Attributes & ~Mask) | (attributes & Mask);
    }

    public static string GetRelativeName(this FileSystemInfo fsi, string rootDirectoryName) {
        // Skips the root plus one separator: root C:\a and entry C:\a\b\c.txt give index 5 and
        // b\c.txt; the root itself gives an empty string.
        var index = rootDirectoryName.Length + (!rootDirectoryName.EndsWith(Path.DirectorySeparatorChar) ? 1 : 0);
        if (index >= fsi.FullName.Length) {
            return "";
        }
        return fsi.FullName[index..];
    }

    public static void MoveTo(this FileSystemInfo fsi, string destinationName) {
        if (fsi is DirectoryInfo directory) {
            directory.MoveTo(destinationName);
        } else {
            ((FileInfo)fsi).MoveTo(destinationName);
        }
    }

    public static void MoveWithRename(this FileSystemInfo fsi, string sourceRoot, string destinationRoot) {
        // names holds the destination root followed by each relative segment, so Take(i) builds
        // the path down to level i.
        var names = fsi.GetRelativeName(sourceRoot).Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries).Prepend(destinationRoot).ToArray();
        var isForward = true;
        // The first pass, with i one below the length, creates the whole parent chain at once, and
        // the next pass moves the entry itself.
        for (int i = names.Length - 1; i <= names.Length; i++) { // 失敗したらディレクトリかどうか情報を捨ててファイルと同様に拡張子から前に戻しながら成功するまで続ける
            var name = names[i - 1];
            var index = name.LastIndexOf('.');
            if (index <= 0) {
                index = name.Length;
            }

            var count = 1;
            string? guidString = null;
            while (true) {
                var item = Path.Combine(names.Take(i).ToArray());
                try {
                    if (i < names.Length) { // ディレクトリ名に使用不可の文字がディレクトリ（ファイルとは限らない）の途中にあるかもしれないので、ファイル時は使用不可の文字含んだディレクトリに適当なファイルを移動させると例外になる。
                        Directory.CreateDirectory(item);
                        break;
                    } else if (fsi is not FileInfo ? !Directory.Exists(item) : !File.Exists(item)) {
                        MoveTo(fsi, item);
                        break;
                    }
                } catch (IOException ex) {
                    // Only an already-exists failure, such as a file occupying a directory name,
                    // leads to renaming; any other IO error propagates.
                    if (ex.HResult != unchecked((int)0x800700B7U)) { // ERROR_ALREADY_EXISTS
                        throw;
                    }
                }

                // On the first failure, i becomes 0 so the outer loop restarts at the root and
                // walks each level separately, renaming only the level that collides.
                if (isForward) {
                    i = 0;
                    break;
                }

                count++;
                string addition;
                // Suffixes run from (2) to (9), then take a growing prefix of one GUID: count 10
                // uses one hex character, 11 uses two.
                if (count <= 9) {
                    addition = $" ({count})";
                } else {
                    if (guidString == null) {
                        guidString = Guid.NewGuid().ToString("N");
                    }
                    addition = " (" + guidString[..(count - 9)] + ")";
                }
                // The suffix is always inserted into the original name before its last dot, so
                // a.txt becomes a (2).txt and .cfg becomes .cfg (2).
                names[i - 1] = name.Insert(index, addition);
            }
            isForward = false;
        }
    }
}
