/*
 * Queues actions on the thread pool and counts the ones still outstanding. Actions can register
 * further actions, and Dispose waits for all of them.
 */
using Histcopy.Miscellaneous;

namespace Histcopy.Tasks;

/// <summary>
/// 処理をスレッドプールで実行する。処理の中から更に処理を登録できる。<br />
/// <see cref="Dispose"/>は入れ子の処理も含めてすべての処理が終わるまで待つ。
/// </summary>
internal class RecursiveTask(Log log, CancellationToken token) : IDisposable {
    private readonly Log _log = log;
    private readonly CancellationToken _token = token;
    /// <summary>
    /// The initial count of 1 belongs to the owner and keeps the count above zero until Dispose
    /// signals it.
    /// </summary>
    private readonly CountdownEvent _countdown = new(1);

    public void Run(Action action) {
        if (this._token.IsCancellationRequested) {
            return;
        }

        // Counting up before queuing means a nested Run adds its count while the parent still
        // holds one, so the total cannot reach zero early.
        this._countdown.AddCount();
        ThreadPool.QueueUserWorkItem(_ => {
            try {
                // 中断後は新しい処理を開始しない
                if (!this._token.IsCancellationRequested) {
                    action();
                }
            } catch (Exception ex) {
                this._log.Write(ex);
            } finally {
                // Signals even when the action was skipped for cancellation or threw, so Dispose
                // still returns.
                this._countdown.Signal();
            }
        });
    }

    public void Dispose() {
        this._countdown.Signal();
        this._countdown.Wait();
        this._countdown.Dispose();
    }
}
