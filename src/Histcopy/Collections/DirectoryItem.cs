/*
 * Holds a directory node of an in-memory file system tree, where each node maps its children's
 * names to file and directory nodes and links back to its parent. The tree is built by adding
 * children one at a time. It is then pruned, fingerprinted or compared subtree by subtree through
 * recursion. It is read back through a stack-based walk that can take the tree apart as it goes,
 * and Invalidate tears down a whole subtree.
 */
using Histcopy.Files;

namespace Histcopy.Collections;

using System.IO;

//==============
//  ディレクトリ
//==============

internal class DirectoryItem : FileSystemItem
{
  public readonly DirectoryInfo Directory;
  /// <summary>
  /// Keyed by the child's Name, so adding a second child with the same name makes Dictionary.Add
  /// throw.
  /// </summary>
  public readonly Dictionary<string, FileSystemItem> Items;
  /// <summary>
  /// HashCode and ItemCount stay 0 until SetHashCodeAndItemCount reaches this directory with a
  /// matching state.
  /// </summary>
  public int HashCode;
  public int ItemCount;

  public DirectoryItem(FsState state, DirectoryInfo directory, string destinationName, FileAttributes mainAttributes, DirectoryItem? parent) :
    base(state, destinationName, mainAttributes, parent)
  {
    Directory = directory;
    Items = new ();
  }

  public override FileSystemInfo FileSystem => Directory;

  // ルート
  public DirectoryItem(string rootName) :
    this(FsState.Root, new (rootName), rootName, new DirectoryInfo(rootName).GetMainAttributes(), null)
  {}

  public DirectoryItem Add(FsState state, DirectoryInfo directory) => Add(state, directory, directory);

  public DirectoryItem Add(FsState state, DirectoryInfo directory, DirectoryInfo sourceDirectory)
  {
    string name = directory.Name;

    // The name comes from directory but the attributes come from sourceDirectory, so an entry can
    // carry another directory's attributes.
    var newItem = new DirectoryItem(state, directory, name, sourceDirectory.GetMainAttributes(), this);
    Items.Add(name, newItem);
    return newItem;
  }

  public FileItem Add(FsState state, FileInfo file, FileInfo linkedFile)
  {
    string name = file.Name;

    // Attributes, and later the time and length used for hashing and comparing, are taken from
    // linkedFile rather than from file.
    var newItem = new FileItem(state, file, linkedFile, name, linkedFile.GetMainAttributes(), this);
    Items.Add(name, newItem);
    return newItem;
  }

  public override void Invalidate()
  {
    base.Invalidate();

    // Children are invalidated first and then dropped, so the whole subtree is both marked and
    // detached.
    foreach (var item in Items.Values)
    {
      item.Invalidate();
    }
    Items.Clear();
  }

  // 不要な項目の削除
  //
  public void RemoveUnused()
  {
    if (Items.Count > 0)
    {
      var removes = new List<string>();

      foreach (var pair in Items)
      {
        // Only Exists subdirectories are pruned, and files and directories in other states stay.
        // An Exists a/ holding only an empty Exists b/ loses b here, and a is then removed by its
        // own parent's loop.
        if (pair.Value is DirectoryItem di && di.State == FsState.Exists)
        {
          di.RemoveUnused();
          if (di.Items.Count == 0)
          {
            removes.Add(pair.Key);
          }
        }
      }

      // When every entry is to go, clearing once replaces removing the keys one by one.
      if (removes.Count == Items.Count)
      {
        Items.Clear();
      }
      else
      {
        foreach (string remove in removes)
        {
          Items.Remove(remove);
        }
      }
    }
  }

  // ハッシュコードと項目数の設定
  //
  public void SetHashCodeAndItemCount(FsState stateFilter)
  {
    if (State == stateFilter)
    {
      HashCode hashCode = new ();
      int itemCount = Items.Count;

      // Sorting by name makes the hash independent of dictionary order. System.HashCode is seeded
      // per process, so the results compare only within one run.
      foreach (var item in Items.Values
                                .OrderBy(item => item.FileSystem.Name))
      {
        hashCode.Add(item.FileSystem.Name);
        hashCode.Add(item.MainAttributes);

        // A subdirectory's values are refreshed only when its state also matches; otherwise its
        // earlier values are used. Example: two files plus a subdirectory of three files gives 3
        // direct items plus the subdirectory's 3, which is 6.
        if (item is DirectoryItem dirItem)
        {
          dirItem.SetHashCodeAndItemCount(stateFilter);
          hashCode.Add(dirItem.HashCode);
          itemCount += dirItem.ItemCount;
        }
        else
        {
          var linkedFile = ((FileItem)item).LinkedFile;
          hashCode.Add(linkedFile.LastWriteTime);
          hashCode.Add(linkedFile.Length);
        }
      }
      HashCode = hashCode.ToHashCode();
      ItemCount = itemCount;
    }
    else
    {
      // Directories in other states still pass the call down, so matching descendants get their
      // values.
      foreach (var dirItem in Items.Values.OfType<DirectoryItem>())
      {
        dirItem.SetHashCodeAndItemCount(stateFilter);
      }
    }
  }

  // 内容の比較
  //
  public bool ContentEquals(DirectoryItem other)
  {
    // Directory states are not compared, and files match on linked write time and length only,
    // never on bytes.
    if (Items.Count != other.Items.Count)
    {
      return false;
    }

    foreach (var pair in Items)
    {
      if (!other.Items.TryGetValue(pair.Key, out var otherItem) ||
          pair.Value    .FileSystem.Name != otherItem .FileSystem.Name ||
          pair.Value.MainAttributes      != otherItem.MainAttributes)
      {
        return false;
      }

      if (pair.Value is DirectoryItem dirItem)
      {
        if (otherItem is not DirectoryItem otherDirItem || !dirItem.ContentEquals(otherDirItem))
        {
          return false;
        }
      }
      else
      {
        var fileItem = (FileItem)pair.Value;
        if (otherItem is not FileItem otherFileItem || fileItem.LinkedFile.LastWriteTime != otherFileItem.LinkedFile.LastWriteTime ||
                                                       fileItem.LinkedFile.Length        != otherFileItem.LinkedFile.Length)
        {
          return false;
        }
      }
    }
    return true;
  }

  public IEnumerable<DirectoryItem> EnumerateDirectories(FsState? stateFilter) => Enumerate(stateFilter, false, false, CancellationToken.None).OfType<DirectoryItem>();
  public IEnumerable<FileItem     > EnumerateFiles      (FsState? stateFilter) => Enumerate(stateFilter, false, false, CancellationToken.None).OfType<FileItem     >();

  public IEnumerable<FileSystemItem> Enumerate(FsState? stateFilter, bool isSort, bool isClear, CancellationToken token)
  {
    Stack<FileSystemItem> stack = new ();
    stack.Push(this);

    // A cancellation request ends the walk quietly, without throwing.
    for (; stack.TryPop(out var item) && !token.IsCancellationRequested; )
    {
      // Children are pushed even when this item is filtered out, so the whole tree is always
      // walked.
      if (stateFilter is null || item.State == stateFilter)
      {
        yield return item;
      }

      if (item is DirectoryItem directory)
      {
        if (isSort)
        {
          // Pushing in descending order makes the stack pop children in ascending name order,
          // which gives a pre-order walk sorted by name.
          foreach (var di in directory.Items.Values
                                            .OrderByDescending(item => item.FileSystem.Name))
          {
            stack.Push(di);
          }
        }
        else
        {
          foreach (var di in directory.Items.Values)
          {
            stack.Push(di);
          }
        }

        // 子孫を退避し終わったので、この項目はクリアしておく
        if (isClear)
        {
          // Children stay reachable through the stack. If the caller stops early, directories
          // already visited are left empty.
          directory.Items.Clear();
        }
      }
    }
  }
}
