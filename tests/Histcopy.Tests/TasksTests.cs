/*
 * Checks the two task runners against a Log that writes to a temporary file and ignores its
 * callback. RecursiveTask must wait for actions queued from inside running actions and carry on
 * after some of them throw. ConcurrentTask must cap how many actions run at once, keep ordinary
 * actions behind earlier exclusive ones, and call the completion callback only for actions that
 * finished without an exception. xUnit creates the class anew for each test, and Dispose closes
 * the log before deleting its file.
 */
using Histcopy.Miscellaneous;
using Histcopy.Tasks;

namespace Histcopy.Tests;

public class TasksTests : IDisposable {
    private readonly string _fileName = Path.GetTempFileName();
    private readonly Log _log;

    public TasksTests() {
        this._log = new Log((_, _) => { }, this._fileName);
    }

    public void Dispose() {
        this._log.Dispose();
        File.Delete(this._fileName);
    }

    [Fact]
    public async Task RecursiveTaskWaitsForNestedActionsAndGoesOnAfterErrors() {
        var count = 0;
        // Runs on the thread pool, as the program does.
        await Task.Run(() => {
            using var task = new RecursiveTask(this._log, CancellationToken.None);
            void Nest(int depth) {
                Thread.Sleep(10);
                Interlocked.Increment(ref count);
                if (depth == 0) {
                    throw new IOException("失敗");
                }
                task.Run(() => Nest(depth - 1));
                task.Run(() => Nest(depth - 1));
            }
            // The count is read only after the lambda returns and the task is disposed, so all
            // nested calls must be finished by then.
            task.Run(() => Nest(3));
        });

        // Nest(3) makes 1 + 2 + 4 + 8 = 15 calls, and the 8 calls at depth 0 each throw, which
        // gives 8 logged errors.
        Assert.Equal(15, Volatile.Read(ref count));
        Assert.Equal(8, this._log.Error.Count);
    }

    [Fact]
    public async Task ConcurrentTaskLimitsAndOrdersActionsAroundExclusiveOnes() {
        var events = new List<string>();
        var completions = new List<int>();
        int running = 0, maxRunning = 0;
        await Task.Run(() => {
            using var task = new ConcurrentTask(2, this._log, CancellationToken.None);
            for (var i = 0; i < 8; i++) {
                var index = i;
                // Indexes 0, 3 and 6 are exclusive; the others run at most two at a time.
                task.Run(index % 3 == 0, async item => {
                    var current = Interlocked.Increment(ref running);
                    lock (events) {
                        maxRunning = Math.Max(maxRunning, current);
                    }
                    await item.WaitLastExclusiveTask();
                    lock (events) {
                        events.Add($"開始{index}");
                    }
                    // Exclusive actions take longer, so a later action that failed to wait would
                    // start before the exclusive one ends.
                    await Task.Delay(index % 3 == 0 ? 50 : 5);
                    Interlocked.Decrement(ref running);
                    // Index 4 throws after leaving the running count, so it records no end event
                    // and gets no completion call.
                    if (index == 4) {
                        throw new IOException("失敗");
                    }
                    lock (events) {
                        events.Add($"終了{index}");
                    }
                }, () => completions.Add(index));
            }
        });

        Assert.True(maxRunning <= 2);
        // Completions are compared in order, so callbacks must follow registration order with the
        // failed index left out.
        Assert.Equal([0, 1, 2, 3, 5, 6, 7], completions);
        Assert.Equal(1, this._log.Error.Count);
        // 排他の処理(0, 3, 6)は後に登録された処理より先に終わる
        foreach (var (exclusive, later) in new[] { (0, 1), (0, 3), (3, 4), (3, 6), (6, 7) }) {
            Assert.True(events.IndexOf($"終了{exclusive}") < events.IndexOf($"開始{later}"), $"{exclusive} → {later}");
        }
    }
}
