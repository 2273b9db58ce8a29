/*
 * Parses the command line into a Histcopy instance, checks for a license file next to the
 * executable, then runs the backup with Ctrl+C wired to cancellation and progress events printed
 * to the console. The exit code is 0 only when Run returns true. Argument errors, a failed license
 * check, a false result or any exception from Run give 1. Temporary progress lines are tracked by
 * their width in shared static state, so the next message can blank them out first.
 */
using Histcopy.Files;
using Histcopy.Miscellaneous;

namespace Histcopy;

/// <summary>
/// コマンドラインからバックアップを実行する。
/// </summary>
internal static class Program {
    /// <summary>
    /// Serializes progress output so that clearing a temporary line and writing the next message
    /// are not interleaved when events arrive from more than one thread.
    /// </summary>
    private static readonly object _lock = new();
    /// <summary>
    /// Console columns taken by the temporary message now on the line; 0 means there is nothing to
    /// erase.
    /// </summary>
    private static int _temporaryWidth;

    public static int Main(string[] args) {
        var histcopy = new Histcopy();
        var setter = CreatePropertySetter(histcopy);
        try {
            setter.Set(args);
        } catch (DoubleQuotationMarkContainsException ex) {
            Console.WriteLine($"引数 {ex.Argument} に \" が含まれています。");
            return 1;
        } catch (Exception) {
            WriteUsage(setter);
            return 1;
        }

        if (!LicenseFile.Validate(Path.Combine(AppContext.BaseDirectory, "histcopy-license.xml"))) {
            Console.WriteLine("有効なライセンスが見つかりません。");
            return 1;
        }

        using var cancellation = new CancellationTokenSource();
        // Ctrl+Cでは終了せずに中断する
        Console.CancelKeyPress += (_, e) => {
            // Setting Cancel keeps the process alive, so Run can observe the token and still
            // return its own exit code.
            e.Cancel = true;
            cancellation.Cancel();
        };
        histcopy.Progress += Histcopy_Progress;
        try {
            return histcopy.Run(cancellation.Token) ? 0 : 1;
        } catch (Exception ex) {
            Console.WriteLine(ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// 必須引数とオプションを<paramref name="histcopy"/>のプロパティに対応付ける。
    /// </summary>
    internal static PropertySetter CreatePropertySetter(Histcopy histcopy) {
        var setter = new PropertySetter(histcopy);
        setter.Add(nameof(Histcopy.SourceDirectoryName));
        setter.Add(nameof(Histcopy.DestinationDirectoryName));
        setter.Add("-c", nameof(Histcopy.ConcurrentFiles));
        setter.Add("-d", nameof(Histcopy.DateDirectoryFormat));
        setter.Add("-e", nameof(Histcopy.Exclusion));
        setter.Add("-v", nameof(Histcopy.VerifyCycleDays));
        return setter;
    }

    private static void WriteUsage(PropertySetter setter) {
        Console.WriteLine("使い方: Histcopy SOURCE DESTINATION [オプション]");
        Console.WriteLine("  SOURCE       バックアップ元のディレクトリ");
        Console.WriteLine("  DESTINATION  バックアップ先のディレクトリ");
        Console.WriteLine("オプション:");
        foreach (var option in setter.OptionList) {
            Console.WriteLine($"  {option.ShortName}, {option.LongName} 値  (既定値: {option.DefaultValue})");
        }
    }

    /// <summary>
    /// 一時的なメッセージは現在の行を上書きし、nullならその行を消去する。
    /// </summary>
    private static void Histcopy_Progress(object? sender, ProgressEventArgs e) {
        lock (_lock) {
            if (_temporaryWidth > 0) {
                // A carriage return, spaces over the old width and a second carriage return leave
                // the cursor at column 0 of an empty line.
                Console.Write($"\r{new string(' ', _temporaryWidth)}\r");
                _temporaryWidth = 0;
            }

            if (e.Message is null) {
                return;
            } else if (e.IsTemporary) {
                Console.Write(e.Message);
                // Counts characters below 0x100 as one column and all others as two, so "ab" plus
                // one kana gives 1+1+2=4 columns to blank next time.
                _temporaryWidth = e.Message.Sum(c => c < 0x100 ? 1 : 2);
            } else {
                Console.WriteLine(e.Message);
            }
        }
    }
}
