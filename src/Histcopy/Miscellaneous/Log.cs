/*
 * Counts operations and byte totals in thread-safe statistics objects, and writes log lines to a
 * file opened for appending while also passing them to a callback. Each line reaches the callback
 * with a temporary flag, and only the non-temporary lines reach the file. File writes and a timer
 * that flushes after a pause share one lock, and a flush failure is stored and rethrown by the
 * next write. Dispose writes the nonzero statistics and a closing timestamp, then releases the
 * timer and the writer.
 */
namespace Histcopy.Miscellaneous;

/// <summary>
/// ログファイルの生成を担当するクラス。<br />
/// <see cref="Dispose"/>が呼ばれるときにログの内容が破棄されないように注意して利用する必要がある。
/// </summary>
internal class Log : IDisposable {
    public readonly LengthStatistics    FileCopy                    = new("ファイルをコピー");
    public readonly LengthStatistics    FileUpdate                  = new("ファイルを更新");
    public readonly CountStatistics     FileMove                    = new("ファイルを移動");
    public readonly CountStatistics     FileDelete                  = new("ファイルを削除");
    public readonly CountStatistics     FileAttributesUpdate        = new("ファイル属性を更新");
    public readonly CountStatistics     DirectoryCreate             = new("ディレクトリを作成");
    public readonly CountStatistics     DirectoryMove               = new("ディレクトリを移動");
    public readonly CountStatistics     DirectoryDelete             = new("ディレクトリを削除");
    public readonly CountStatistics     DirectoryAttributesUpdate   = new("ディレクトリ属性を更新");
    public readonly LengthStatistics    FileVerify                  = new("ファイルを検証");
    public readonly LengthStatistics    FileRestore                 = new("ファイルを復元");
    public readonly CountStatistics     Error                       = new("エラーが発生");

    /// <summary>
    /// Not in the summary list in Dispose, so Dispose never prints it.
    /// </summary>
    public readonly LengthStatistics    AllFile                     = new("");

    private readonly Action<string, bool> _raiseEvent;
    private readonly StreamWriter _writer;
    private readonly System.Threading.Timer _timer;
    private readonly object _lock = new();
    /// <summary>
    /// Set on the timer thread when Flush fails; WriteFile clears it and throws it to its own
    /// caller.
    /// </summary>
    private Exception? _exception;
    private bool _isDisposed;

    private string? _processName;
    private int _progressCount;
    private DateTime _lastProgressWriteTime;
    /// <summary>
    /// Becomes true once any process has shown progress, and nothing here resets it; after that,
    /// BeginProcess shows each process name at once.
    /// </summary>
    private bool _isLongRunning;

    public Log(Action<string, bool> raiseEvent, string fileName) {
        this._raiseEvent = raiseEvent;
        // Created without a due time, so it does not fire until WriteFile arms it.
        this._timer = new(this.FlushTimer_Tick);

        // The true argument appends to an existing log file instead of overwriting it.
        this._writer = new StreamWriter(fileName, true);
        this.WriteFile($"-- {DateTime.Now} --");
    }

    public void Write(string message) {
        this._raiseEvent.Invoke(message, false);
        this.WriteFile(message);
    }

    public void WriteTemporary(string message) {
        this._raiseEvent.Invoke(message, true);
    }

    public void ClearTemporary() {
        // A null message with the temporary flag tells the callback to clear the temporary text.
        this._raiseEvent.Invoke(null!, true);
    }

    private void WriteFile(string message) {
        lock (this._lock) {
            if (this._exception is not null) {
                var ex = this._exception;
                this._exception = null;
                throw ex;
            }

            this._writer.WriteLine(message);
            // Rearms a single shot 5000 ms ahead on every write, so the buffer is flushed 5
            // seconds after the last line rather than after each one.
            this._timer.Change(5000, Timeout.Infinite);
        }
    }

    public void Write(Exception ex) {
        this.Write(ex.Message);
        this.Error.Increment();
    }

    private void FlushTimer_Tick(object? state) {
        lock (this._lock) {
            // The callback can run on a pool thread after Dispose; this flag, checked under the
            // same lock, keeps it away from a disposed writer.
            if (!this._isDisposed) {
                try {
                    this._writer.Flush();
                } catch (Exception ex) {
                    this._exception = ex;
                }
            }
        }
    }

    public void BeginProcess(string processName) {
        this._processName            = processName;
        this._progressCount          = 0;
        if (this._isLongRunning) {
            this.WriteTemporary(this._processName ?? "");
        }
        // Resetting the time means the first progress text appears no sooner than 2 seconds after
        // the process begins.
        this._lastProgressWriteTime = DateTime.Now;
    }

    public void WriteProgress() {
        lock (this._lock) {
            this._progressCount++;
            var now = DateTime.Now;
            // Duration makes the gap absolute, so a clock set backwards also triggers a display;
            // with the name "copy" and 12345 calls, the text is "copy12,345" under a culture that
            // groups digits with commas.
            if ((now - this._lastProgressWriteTime).Duration().TotalSeconds >= 2) {
                this.WriteTemporary($"{this._processName}{this._progressCount:N0}");
                this._lastProgressWriteTime = now;
                this._isLongRunning = true;
            }
        }
    }

    public void EndProcess() {
        this.ClearTemporary();
    }

    public void Dispose() {
        // Any exception here, including a flush error rethrown by WriteFile, is swallowed by the
        // empty catch, so the finally block still releases the resources.
        try {
            this.ClearTemporary();

            // The array is typed as the base class, but ToString is virtual, so the
            // LengthStatistics entries also print their byte size; Write sends each summary to the
            // callback as well.
            foreach (CountStatistics statistics in
                    new CountStatistics[] {
                        this.FileCopy,
                        this.FileUpdate,
                        this.FileMove,
                        this.FileDelete,
                        this.FileAttributesUpdate,
                        this.DirectoryCreate,
                        this.DirectoryMove,
                        this.DirectoryDelete,
                        this.DirectoryAttributesUpdate,
                        this.FileVerify,
                        this.FileRestore,
                        this.Error,
                    }) {
                if (statistics.Count != 0)
                    this.Write(statistics.ToString());
            }

            this.WriteFile($"-- {DateTime.Now} --");
            this.WriteFile("");
        } catch {
        } finally {
            lock (this._lock) {
                this._isDisposed = true;
                this._timer.Dispose();
                this._writer.Dispose();
            }
        }
    }
}

/// <summary>
/// 個数を数える。
/// </summary>
internal class CountStatistics(string operation) {
    protected readonly string _operation = operation;
    protected int _count;

    /// <summary>
    /// 現在個数を取得する。
    /// </summary>
    public int Count => this._count;

    /// <summary>
    /// 個数を数え上げる。
    /// </summary>
    public void Increment() {
        // Interlocked lets several threads count at once without losing increments.
        Interlocked.Increment(ref this._count);
    }

    /// <summary>
    /// 個数を数え下げる。
    /// </summary>
    public void Decrement() {
        Interlocked.Decrement(ref this._count);
    }

    public override string ToString() {
        // {数値:書式} を使用し、ロケールによる3桁ごとの,区切りを確実に行う
        return $"{this._count:N0} 個の{this._operation}しました。";
    }
}

/// <summary>
/// 個数とデータサイズ（バイト数）を測る。
/// </summary>
internal class LengthStatistics(string operation) : CountStatistics(operation) {
    private long _length;

    /// <summary>
    /// 現在のバイト数を取得する。
    /// </summary>
    public long Length => this._length;

    /// <summary>
    /// 個数を数え上げるとともに、バイト数を増やす。
    /// </summary>
    /// <param name="length"></param>
    public void Add(long length) {
        Interlocked.Increment(ref this._count);
        Interlocked.Add(ref this._length, length);
    }

    public override string ToString() {
        double value = this._length;
        // The exponent is the number of whole 1024 steps; a length of 0 gives a negative infinite
        // logarithm, which Max clamps to 0. Example: 1536 bytes gives a base-1024 logarithm of
        // about 1.06, so the exponent is 1, the unit is KB and the value is 1.5.
        int exponent = (int)Math.Max(0, Math.Floor(Math.Log(value, 1024)));
        // The range slice takes one letter, K for exponent 1, M for 2 and so on; exponent 0 leaves
        // plain B.
        string unit = (exponent == 0 ? "" : "KMGTPEZ"[(exponent - 1)..exponent]) + "B";
        value /= Math.Pow(1024, exponent);
        // Fewer decimals for larger values keep about three significant digits: 1.5 becomes
        // "1.50", 12 becomes "12.0" and 150 becomes "150".
        string text = value.ToString(value >= 100 ? "N0" : value >= 10 ? "N1" : "N2");
        // Zero fractions are trimmed, so "1.00" shows as "1" and "12.0" as "12", while "1.50" is
        // kept.
        if (text.EndsWith(".00"))
            text = text[..^3];
        else if (text.EndsWith(".0"))
            text = text[..^2];

        return $"{this._count:N0} 個 {text} {unit} の{this._operation}しました。";
    }
}
