/*
 * Carries one progress message and whether the next message should overwrite it.
 */
namespace Histcopy;

/// <summary>
/// 進捗のメッセージを通知する。<see cref="Message"/>がnullのときは一時的なメッセージを消去する。
/// </summary>
internal class ProgressEventArgs(string message, bool isTemporary) : EventArgs {
    public readonly string Message      = message;
    public readonly bool IsTemporary    = isTemporary;
}
