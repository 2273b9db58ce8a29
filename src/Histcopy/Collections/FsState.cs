/*
 * Lists the states a tree node can be in; Invalidate sets Invalid on any node not already Deleted.
 */
namespace Histcopy.Collections;

//==============
//  状態のグループ
//==============

internal enum FsState
{
  Root,
  Exists,
  Create,
  Base,
  Copy,
  Delete,
  Deleted,
  Move,

  Invalid,
}
