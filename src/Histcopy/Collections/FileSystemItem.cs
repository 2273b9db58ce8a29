/*
 * Base of the tree nodes, holding each node's state, its name at the copy destination, its
 * attributes and its parent. Paths are rebuilt by walking up the parents. A node leaves the tree
 * by being replaced or removed in its parent's Items and then invalidated.
 */
namespace Histcopy.Collections;

using System.IO;

//==============
//  差分の項目
//==============

internal abstract class FileSystemItem
{
  /// <summary>
  /// Volatile, so a state written on one thread is seen by readers on other threads.
  /// </summary>
  public volatile FsState State;
  public readonly string DestinationName;
  public readonly FileAttributes MainAttributes;
  public readonly DirectoryItem? Parent;

  protected FileSystemItem(FsState state, string destinationName, FileAttributes mainAttributes, DirectoryItem? parent)
  {
    State = state;
    DestinationName = destinationName;
    MainAttributes = mainAttributes;
    Parent = parent;
  }

  public abstract FileSystemInfo FileSystem { get; }

  // 更新コピー先でのフルパスを取得
  //
  public string GetDestinationFullName()
  {
    Stack<string> stackNames = new ();
    FileSystemItem? item = this;

    // Names are pushed leaf first, so ToArray yields the root first; root, a and b.txt are
    // combined in that order.
    do
    {
      stackNames.Push(item.DestinationName);
      item = item.Parent;
    }
    while (item is not null);

    return Path.Combine(stackNames.ToArray());
  }

  public void Replace(FileSystemItem newItem)
  {
    if (Parent is not null)
    {
      Parent.Items[DestinationName] = newItem;
    }
    Invalidate();
  }

  public void Remove()
  {
    FileSystemItem item = this;

    // Climbs while the parent is Base and holds only this item. For Base x holding only Base y
    // holding only f, f.Remove() detaches and invalidates x.
    for (; item.Parent is {} parent && 
           parent.State == FsState.Base &&
           parent.Items.Count == 1 &&
           parent.Items.ContainsKey(item.DestinationName); item = parent)
    {}

    item.Parent?.Items.Remove(item.DestinationName);
    item.Invalidate();
  }

  public virtual void Invalidate()
  {
    // A Deleted state is kept rather than being overwritten by Invalid.
    if (State != FsState.Deleted)
    {
      State = FsState.Invalid;
    }
  }
}
