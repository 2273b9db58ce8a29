/*
 * Picks the next stretch of source files to verify, resuming at a recorded relative path and
 * offset and walking the tree in name order until a byte budget is used up. Each VerifyDirectory
 * holds a filtered, sorted queue of its entries and a parent link. The loop descends by creating a
 * child, climbs by returning to the parent, and restarts at the root when the tree ends. A queue
 * of path components steers the first descent and is dropped once the walk passes the recorded
 * point.
 */
using System.Text.RegularExpressions;
using Histcopy.Miscellaneous;

namespace Histcopy.Files;

//====================
//  検証するファイル
//====================

internal class VerifyFile
{
  public readonly string Name;
  public readonly long Length;
  public readonly long Offset;
  public readonly long MaxReadLength;

  public VerifyFile(string name, long length, long offset, long maxReadLength)
  {
    Name = name;
    Length = length;
    Offset = offset;
    MaxReadLength = maxReadLength;
  }

  public static IEnumerable<VerifyFile> Enumerate(string seekFileName,
                                                  long seekOffset,
                                                  long leftLength,
                                                  string sourceDirectoryName,
                                                  Regex? exclusion,
                                                  int pathStartIndex,
                                                  string? rootExclusionName,
                                                  Log log,
                                                  CancellationToken token)
  {
    Queue<string> seekPath = new(seekFileName.Split(Path.DirectorySeparatorChar));
    VerifyDirectory? directory = null;
    // The root is rebuilt at the start of each pass, so at most two passes run: one from the
    // recorded point, then one from the start.
    int round = 0;

    while (round <= 2 && leftLength > 0 && !token.IsCancellationRequested)
    {
      if (directory is null)
      {
        directory = new VerifyDirectory(new (sourceDirectoryName), null, exclusion, pathStartIndex, rootExclusionName);
        ++round;
        continue;
      }

      // An exhausted directory means the recorded point lies behind, so seeking stops and the walk
      // climbs to the parent.
      if (!directory.Fsis.TryDequeue(out var fsi))
      {
        directory = directory.Parent;
        seekPath.Clear();
        continue;
      }

      int? compare = seekPath.Count > 0 ? fsi.Name.CompareTo(seekPath.Peek()) : null;

      // Names sorting before the next path component lie before the recorded point and are
      // skipped.
      if (compare is < 0)
      {
        // 「後にある項目」はパスの前
        continue;
      }

      if (fsi is DirectoryInfo di)
      {
        if (compare is > 0)
        {
          // 「後にある項目」はパスの後
          seekPath.Clear();
        }

        // Queue's constructor enumerates the directory at once, so listing errors surface here;
        // they are logged and that directory is skipped.
        try
        {
          directory = new VerifyDirectory(di, directory, exclusion, pathStartIndex, null);
          // On an exact match this moves seeking on to the next component; after seekPath has been
          // cleared it does nothing.
          seekPath.TryDequeue(out _);
        }
        catch (Exception e)
        {
          log.Write(e);
        }
        continue;
      }

      var fi = (FileInfo)fsi;

      if (compare is not null)
      {
        seekPath.Clear();
      }

      string relativeName = fi.GetRelativeName(sourceDirectoryName);
      long totalLength = fi.ToLinked().Length;
      // Example: with a budget of 100, a matching 60-byte file at seek offset 20 gives offset 20,
      // length 40 and an unlimited maxReadLength, leaving 60. A following 200-byte file then gives
      // length 60 with maxReadLength 60, and the loop ends.
      long offset = compare is 0 ? Math.Clamp(seekOffset, 0L, totalLength) : 0L;
      long length = Math.Min(leftLength, totalLength - offset);
      long maxReadLength = leftLength > length ? long.MaxValue : length;

      yield return new (relativeName, length, offset, maxReadLength);
      leftLength -= length;
    }
  }

  //================════
  //  検証の対象となる
  //  記録されたディレクトリ
  //================════

  internal class VerifyDirectory
  {
    public readonly DirectoryInfo Directory;
    public readonly VerifyDirectory? Parent;
    public readonly Queue<FileSystemInfo> Fsis;

    public VerifyDirectory(DirectoryInfo directory, VerifyDirectory? parent, Regex? exclusion, int pathStartIndex, string? exclusionName)
    {
      Directory = directory;
      Parent = parent;
      // The regex is matched against the full path from pathStartIndex on. exclusionName, passed
      // only for the root, drops entries by name, ignoring case.
      Fsis = new (directory.EnumerateFileSystemInfos()
                           .Where(fsi => (exclusion is null || !exclusion.IsMatch(fsi.FullName.AsSpan(pathStartIndex))) &&
                                         (exclusionName is null || !fsi.Name.Equals(exclusionName, StringComparison.OrdinalIgnoreCase)))
                           .OrderBy(fsi => fsi.Name));
    }
  }
}
