/*
 * Holds a file node that keeps both the file it was found as and a linked file, whose write time,
 * length and attributes are the ones used. Files can be grouped by a time-and-length key and
 * checked against each other by comparing only their first and last 4 KiB.
 */
using Histcopy.Files;

namespace Histcopy.Collections;

using System.IO;

//========
//  ファイル
//========

internal class FileItem : FileSystemItem
{
  public readonly FileInfo File;
  public readonly FileInfo LinkedFile;
  public FileItem? UpdatePair;

  public FileItem(FsState state, FileInfo file, FileInfo linkedFile, string destinationName, FileAttributes mainAttributes, DirectoryItem? parent) :
    base(state, destinationName, mainAttributes, parent)
  {
    File = file;
    LinkedFile = linkedFile;
  }

  public override FileSystemInfo FileSystem => File;

  // 更新日時とサイズからなるキーの作成
  //
  public (DateTime dateTime, long length) CreateTimeLengthKey(FileDate fileDate) =>
    new (fileDate.Round(LinkedFile.LastWriteTime), LinkedFile.Length);

  // ヘッダー／フッターの比較
  //
  public bool HeaderFooterEquals(FileItem other)
  {
    if (LinkedFile.Length != other.LinkedFile.Length)
    {
      return false;
    }

    if (LinkedFile.Length > 0)
    {
      // Example: 10000 bytes gives a 4096-byte header and a 4096-byte footer read from offset
      // 5904. 6000 bytes gives 4096 and 1904, so the two never overlap, and 3000 bytes gives no
      // footer.
      int headerLength = (int)Math.Min(LinkedFile.Length, 1024 * 4);
      int footerLength = (int)Math.Min(LinkedFile.Length - headerLength, 1024 * 4);

      // Both sides are opened through File, while the lengths checked above come from LinkedFile.
      using var  streamSet = FileStreamSet.Open(File, other.File);
      using var bufferSet = new BufferSet(1024 * 4);

      if (!streamSet.Equals(headerLength, bufferSet))
      {
        return false;
      }

      if (footerLength > 0)
      {
        streamSet.Seek(-footerLength, SeekOrigin.End);

        if (!streamSet.Equals(footerLength, bufferSet))
        {
          return false;
        }
      }
    }
    return true;
  }
}
