/*
 * Starts asynchronous actions in registration order with at most concurrentFiles in flight, and
 * runs each success callback in that same order. Exclusive actions are chained through TaskItem.
 * The caller of Run blocks until a slot is free, and Dispose blocks until every registered action
 * and callback has finished.
 */
using Histcopy.Miscellaneous;

namespace Histcopy.Tasks;

/// <summary>
/// 非同期の処理を並列数を制限して登録順に開始する。<br />
/// 排他の処理は一つずつ実行され、後に登録された処理は<see cref="TaskItem.WaitLastExclusiveTask"/>でその終了を待つ。
/// </summary>
internal class ConcurrentTask(int concurrentFiles, Log log, CancellationToken token) : IDisposable {
    private readonly Log _log = log;
    private readonly CancellationToken _token = token;
    private readonly SemaphoreSlim _semaphore = new(concurrentFiles);
    /// <summary>
    /// The most recently registered exclusive action, handed to each later TaskItem so that it can
    /// wait for it.
    /// </summary>
    private Task? _lastExclusiveTask;
    /// <summary>
    /// Tail of a chain of Complete tasks in which each link awaits the previous one, so callbacks
    /// fire in registration order and waiting on the tail waits for everything.
    /// </summary>
    private Task _lastTask = Task.CompletedTask;

    /// <summary>
    /// 空きを待って処理を開始する。<paramref name="completed"/>は処理が成功した後に登録順に呼ばれる。
    /// </summary>
    public void Run(bool exclusive, Func<TaskItem, Task> action, Action? completed = null) {
        if (this._token.IsCancellationRequested) {
            return;
        }

        this._semaphore.Wait();
        // Cancellation may arrive while this call is blocked in Wait, so the slot just taken is
        // given back.
        if (this._token.IsCancellationRequested) {
            this._semaphore.Release();
            return;
        }

        // 最初のawaitまでは登録したスレッドで登録順に実行される
        var task = this.Execute(action, new TaskItem(this._lastExclusiveTask, this._log));
        if (exclusive) {
            this._lastExclusiveTask = task;
        }
        this._lastTask = this.Complete(this._lastTask, task, completed);
    }

    private async Task<bool> Execute(Func<TaskItem, Task> action, TaskItem item) {
        try {
            await action(item);
            return true;
        } catch (Exception ex) {
            this._log.Write(ex);
            return false;
        } finally {
            // Releasing here frees the slot as soon as the action ends, however long earlier
            // callbacks take.
            this._semaphore.Release();
        }
    }

    private async Task Complete(Task previousTask, Task<bool> task, Action? completed) {
        await previousTask;
        if (await task && completed is not null) {
            try {
                completed();
            } catch (Exception ex) {
                this._log.Write(ex);
            }
        }
    }

    public void Dispose() {
        this._lastTask.Wait();
    }
}

/// <summary>
/// <see cref="ConcurrentTask"/>に登録された一つの処理。
/// </summary>
internal class TaskItem(Task? lastExclusiveTask, Log log) {
    private readonly Task? _lastExclusiveTask = lastExclusiveTask;
    private readonly Log _log = log;

    /// <summary>
    /// この処理より前に登録された最後の排他の処理を待つ。残りの処理は必ずスレッドプールで続ける。
    /// </summary>
    public async Task WaitLastExclusiveTask() {
        if (this._lastExclusiveTask is not null) {
            await this._lastExclusiveTask;
        }
        // Yield makes the action hand control back to Run here even when there is nothing to wait
        // for, so registration is not held up.
        await Task.Yield();
    }

    public void WriteLog(string name) {
        this._log.Write(name);
    }
}
