/*
 * Mirrors a source directory into a destination, and moves the old destination versions into a
 * dated folder under the destination's ".history" directory instead of overwriting or deleting
 * them. Run builds the paths and a Log, then hands them to the nested Context, whose Run calls
 * these stages in a fixed order: scan, consolidate directories, consolidate files, delete, move,
 * copy, verify. Scan builds two item trees. One is rooted at the destination and holds what to
 * create, copy or move; the other is rooted at the history folder and holds what to remove. The
 * consolidate stages turn matching create/delete pairs into moves, so renamed content is relocated
 * rather than copied again. The stages share the _moves and _historyMoves maps and one lock,
 * because scanning, deleting and copying run as parallel tasks.
 */
using Histcopy.Collections;
using Histcopy.Files;
using Histcopy.Miscellaneous;
using Histcopy.Tasks;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using static Histcopy.Miscellaneous.Validation;

namespace Histcopy;

/// <summary>
/// ファイルのバックアップを実行するクラスです。
/// 変更・削除されたファイルを履歴として保存する点が通常のバックアップと異なります。
/// </summary>
internal class Histcopy
{
    /// <summary>
    /// Name of the history folder that sits directly under the destination. Scan skips it on both
    /// sides at the top level, comparing it in upper case.
    /// </summary>
    protected const string _historyDirectoryName = ".history";

    /// <summary>
    /// Files longer than this are run as exclusive tasks on ConcurrentTask in Copy and Verify.
    /// </summary>
    protected const int _bufferSize = BufferSet.Size;

    /// <summary>
    /// 並列数
    /// </summary>
    public int ConcurrentFiles
    {
        get { return _concurrentFiles; }
        // The setter passes the value through Range with bounds 1 to int.MaxValue. It becomes the
        // concurrency limit for ConcurrentTask in Copy and Verify.
        set { _concurrentFiles = Range(value, 1, int.MaxValue); }
    }
    protected int _concurrentFiles = 100;

    public string DateDirectoryFormat
    {
        get { return _dateDirectoryFormat; }
        // Run formats DateTime.Now with this pattern to name the per-run history folder, so runs
        // that produce the same formatted text share one folder.
        set { _dateDirectoryFormat = DateFormat(value); }
    }
    protected string _dateDirectoryFormat = "yyyy-MM-dd";

    public string DestinationDirectoryName
    {
        get { return _destinationDirectoryName; }
        // Run adds a Windows long-path prefix to this value unless it already begins with a double
        // backslash.
        set { _destinationDirectoryName = PathName(value); }
    }
    protected string _destinationDirectoryName = "";

    public string Exclusion
    {
        get { return _exclusion; }
        // Matched case-insensitively against each full source path without the long-path prefix;
        // an empty string turns exclusion off.
        set { _exclusion = RegexPattern(value); }
    }
    protected string _exclusion = "";

    public string SourceDirectoryName
    {
        get { return _sourceDirectoryName; }
        set { _sourceDirectoryName = PathName(value); }
    }
    protected string _sourceDirectoryName = "";

    /// <summary>
    /// この値の日数周期でファイルの検証を行います。
    /// </summary>
    public double VerifyCycleDays
    {
        get { return _verifyCycleDays; }
        // Zero is allowed; Verify divides elapsed days by this value to decide how much to check.
        set { _verifyCycleDays = Range(value, 0, double.MaxValue); }
    }
    protected double _verifyCycleDays = 100;

    /// <summary>
    /// Raised by Log through InvokeProgress, which Run passes to the Log constructor.
    /// </summary>
    public event EventHandler<ProgressEventArgs>? Progress;

    protected void InvokeProgress(string message, bool isTemporary)
    {
        Progress?.Invoke(this, new ProgressEventArgs(message, isTemporary));
    }

    /// <summary>
    /// Returns true only when nothing was written to the error log and Verify restored no file; a
    /// missing source directory is thrown, not logged.
    /// </summary>
    public virtual bool Run(CancellationToken token)
    {
        // On Windows, a path that does not begin with a double backslash gets the extended-length
        // prefix \\?\ so long paths work; UNC paths and other platforms are used as given.
        var sourceDirectoryName = $@"{(_sourceDirectoryName.StartsWith(@"\\") || !OperatingSystem.IsWindows() ? "" : @"\\?\")}{_sourceDirectoryName}";
        var directoryName = $@"{(_destinationDirectoryName.StartsWith(@"\\") || !OperatingSystem.IsWindows() ? "" : @"\\?\")}{_destinationDirectoryName}";
        // With the default format this is the destination, then .history, then today's date as
        // yyyy-MM-dd.
        var historyDirectoryName = Path.Combine(directoryName, _historyDirectoryName, DateTime.Now.ToString(_dateDirectoryFormat));

        if (!Directory.Exists(sourceDirectoryName))
        {
            throw new DirectoryNotFoundException($"{sourceDirectoryName} ディレクトリが見つかりません。");
        }
        // Creating the dated folder also creates the destination and .history when they are
        // missing, so the log file below can be opened.
        Directory.CreateDirectory(historyDirectoryName);

        // FileDate gets a test file path inside .history; its rounding is used when timestamps of
        // source and destination files are compared or used as keys.
        var fileDate = new FileDate(Path.Combine(directoryName, _historyDirectoryName, "histcopy-test.dat"));
        // The log stays open until Context.Run returns, including the Verify stage.
        using var log = new Log(InvokeProgress, Path.Combine(historyDirectoryName, "histcopy-log.txt"));
        var context = new Context(sourceDirectoryName, directoryName, historyDirectoryName, _exclusion, _concurrentFiles, _verifyCycleDays, fileDate, log, token);
        context.Run();

        return log.Error.Count == 0 && log.FileRestore.Count == 0;
    }

    [SuppressMessage("Usage", "CA2254:テンプレートは静的式である必要があります")]
    private class Context
    {
        private readonly string _sourceDirectoryName;
        private readonly string _directoryName;
        private readonly string _historyDirectoryName;
        /// <summary>
        /// Length of the destination path plus one separator, so FullName[_rootLength..] yields a
        /// path relative to the destination; for "/dst" it is 5, and "/dst/a/b.txt"[5..] is
        /// "a/b.txt".
        /// </summary>
        private readonly int _rootLength;
        /// <summary>
        /// Destination tree of items to create, copy or move; _historyRoot mirrors the destination
        /// layout for entries to be moved into history.
        /// </summary>
        private readonly DirectoryItem _root;
        private readonly DirectoryItem _historyRoot;
        /// <summary>
        /// Maps the upper-cased former path of each directory moved into history to its new path.
        /// Delete fills it and GetMovedName reads it during Move.
        /// </summary>
        private readonly Dictionary<string, string> _historyMoves;
        /// <summary>
        /// Maps the upper-cased current path of each pending move source to its Move item, so
        /// RenameIfExists can move it aside when something else must be placed at that path.
        /// </summary>
        private readonly Dictionary<string, FileSystemItem> _moves;
        private readonly Regex? _exclusion;
        /// <summary>
        /// Index 4 skips the \\?\ prefix, so exclusion patterns see ordinary paths.
        /// </summary>
        private readonly int _pathStartIndex;
        private readonly int _concurrentFiles;
        private readonly double _verifyCycleDays;
        private readonly FileDate _fileDate;
        private readonly Log _log;
        private readonly CancellationToken _token;
        /// <summary>
        /// Guards the history tree and _historyMoves, which parallel Scan and Delete tasks change.
        /// </summary>
        private readonly object _lock;

        public Context(string sourceDirectoryName, string directoryName, string historyDirectoryName
            , string exclusion, int concurrentFiles, double verifyCycleDays, FileDate fileDate, Log log, CancellationToken token)
        {
            _sourceDirectoryName = sourceDirectoryName;
            _directoryName = directoryName;
            _historyDirectoryName = historyDirectoryName;
            _rootLength = directoryName.Length + (!directoryName.EndsWith(Path.DirectorySeparatorChar) ? 1 : 0);
            _root = new DirectoryItem(directoryName);
            _historyRoot = new DirectoryItem(historyDirectoryName);
            _historyMoves = [];
            _moves = [];
            _exclusion = exclusion.Length > 0 ? new Regex(exclusion, RegexOptions.Compiled | RegexOptions.IgnoreCase) : null;
            _pathStartIndex = sourceDirectoryName.StartsWith(@"\\?\") ? 4 : 0;
            _concurrentFiles = concurrentFiles;
            _verifyCycleDays = verifyCycleDays;
            _fileDate = fileDate;
            _log = log;
            _token = token;
            _lock = new();
        }

        public void Run()
        {
            // Consolidation needs both complete trees from Scan. Delete must clear old entries out
            // of the destination before Move and Copy write to the same paths, and Verify checks
            // the result after copying.
            Scan();
            ConsolidateDirectory();
            ConsolidateFile();
            Delete();
            Move();
            Copy();
            Verify();
        }

        /// <summary>
        /// ディレクトリ・ファイルの情報を収集する
        /// </summary>
        private void Scan()
        {
            _log.BeginProcess("ディレクトリをスキャンしています...");

            using var task = new RecursiveTask(_log, _token);
            // Only the top-level call gets the upper-cased history name, so that folder is skipped
            // at the top level alone.
            task.Run(() => Scan(new(_sourceDirectoryName), new(_directoryName), _root, task, Histcopy._historyDirectoryName.ToUpper()));

            _log.EndProcess();
        }

        /// <summary>
        /// Pairs source and destination entries by upper-cased name, so matching ignores case, and
        /// records each difference as an item. Subdirectories are queued as further tasks on the
        /// same RecursiveTask.
        /// </summary>
        private void Scan(DirectoryInfo sourceDirectory, DirectoryInfo directory, DirectoryItem directoryItem, RecursiveTask task, string? rootHistoryKey = null)
        {
            Dictionary<string, FileSystemInfo> fsiDictionary;
            // 転送先に存在しないかを確認しなくて良いため列挙しない
            if (directoryItem.State == FsState.Create)
            {
                fsiDictionary = [];
            }
            else
            {
                // Entries still left in this dictionary after the source loop have no source
                // counterpart.
                fsiDictionary = directory.EnumerateFileSystemInfos().ToDictionary(fsi => fsi.Name.ToUpper());
                // 最上位の場合のみ履歴ディレクトリを除外
                if (rootHistoryKey is not null)
                {
                    fsiDictionary.Remove(rootHistoryKey);
                }
            }

            // Cached history node for this destination directory. The first AddAsDelete call here
            // finds or creates it from the path, and later calls reuse it.
            DirectoryItem? historyItem = null;
            foreach (var sourceFsi in sourceDirectory.EnumerateFileSystemInfos())
            {
                try
                {
                    DirectoryInfo subDirectory;
                    DirectoryItem subDirectoryItem;

                    // 最上位で同一性が一定のため計算の短縮のために最上位かを確認
                    var key = sourceFsi.Name.ToUpper();
                    if (rootHistoryKey is not null && key == rootHistoryKey)
                    {
                        continue;
                    }

                    // An excluded entry is never removed from fsiDictionary, so a destination
                    // entry with the same name is treated as deleted by the final loop.
                    if (_exclusion is not null && _exclusion.IsMatch(sourceFsi.FullName.AsSpan(_pathStartIndex)))
                    {
                        continue;
                    }

                    FileSystemInfo? fsi = null;
                    if (fsiDictionary.TryGetValue(key, out var fsiValue))
                    {
                        fsi = fsiValue;
                        // Removing the match leaves only destination-only entries for the final
                        // loop.
                        fsiDictionary.Remove(key);
                    }

                    if (sourceFsi is DirectoryInfo sourceSubDirectory)
                    {
                        // A destination file that has a directory's name is sent to history and
                        // the directory is created fresh. Because Scan does not enumerate a Create
                        // directory, everything inside it becomes a copy.
                        if (fsi is not DirectoryInfo subDirectoryValue)
                        {
                            if (fsi is FileInfo existsFileValue)
                            {
                                AddAsDelete(ref historyItem, existsFileValue);
                            }
                            subDirectory = new DirectoryInfo(Path.Combine(directory.FullName, sourceSubDirectory.Name));
                            subDirectoryItem = directoryItem.Add(FsState.Create, subDirectory, sourceSubDirectory);
                        }
                        else
                        {
                            subDirectory = subDirectoryValue;

                            // The names matched case-insensitively but differ in case, so the
                            // destination is renamed to the source spelling.
                            if (subDirectory.Name != sourceSubDirectory.Name)
                            {
                                subDirectory.MoveTo(Path.Combine(directory.FullName, sourceSubDirectory.Name));
                                _log.DirectoryMove.Increment();
                            }

                            // ディレクトリのハードリンクは考慮しない
                            var attributes = subDirectory.GetMainAttributes();
                            var sourceAttributes = sourceSubDirectory.GetMainAttributes();
                            // Differing attributes are copied from the source directory.
                            if (attributes != sourceAttributes)
                            {
                                subDirectory.SetMainAttributes(sourceSubDirectory.Attributes);
                                _log.DirectoryAttributesUpdate.Increment();
                            }

                            subDirectoryItem = directoryItem.Add(FsState.Exists, subDirectory);
                        }
                        // The subdirectory is scanned in its own task; for a Create item this adds
                        // only Create and Copy items, because the destination side is empty.
                        task.Run(() => Scan(sourceSubDirectory, subDirectory, subDirectoryItem, task));
                    }
                    else
                    {
                        var sourceFileValue = (FileInfo)sourceFsi;
                        // Lengths, times and attributes below are read from the ToLinked results.
                        var sourceFile = sourceFileValue.ToLinked();
                        _log.AllFile.Add(sourceFile.Length);

                        if (fsi is not FileInfo fileValue)
                        {
                            // A destination directory that has a file's name is sent to history
                            // with all of its contents.
                            if (fsi is DirectoryInfo existsDirectoryValue)
                            {
                                AddAsDelete(ref historyItem, existsDirectoryValue, task);
                            }
                            directoryItem.Add(FsState.Copy, sourceFileValue, sourceFile);
                        }
                        else
                        {
                            var file = fileValue.ToLinked();
                            var equalAttributes = sourceFile.GetMainAttributes() == file.GetMainAttributes();

                            // A file counts as changed when the lengths differ, or the rounded
                            // last-write times differ, or the destination's linked result differs
                            // from the entry itself while the attributes differ. Otherwise only
                            // name case and attributes are brought in line.
                            if (sourceFile.Length != file.Length
                                || _fileDate.Round(sourceFile.LastWriteTime) != _fileDate.Round(file.LastWriteTime)
                                || (fileValue != file && !equalAttributes)
                                )
                            {
                                // ファイルが被った状態なら内容も異なるため削除対象の変換はしない
                                var deleteItem = AddAsDelete(ref historyItem, fileValue, file);
                                var copyItem = directoryItem.Add(FsState.Copy, sourceFileValue, sourceFile);
                                // UpdatePair lets Copy count this as an update rather than a
                                // deletion plus a copy once the old file has reached history.
                                copyItem.UpdatePair = deleteItem;
                            }
                            else
                            {
                                if (fileValue.Name != sourceFileValue.Name)
                                {
                                    fileValue.MoveTo(Path.Combine(directory.FullName, sourceFileValue.Name));
                                    _log.FileMove.Increment();
                                }

                                if (!equalAttributes)
                                {
                                    fileValue.SetMainAttributes(sourceFile.Attributes);
                                    _log.FileAttributesUpdate.Increment();
                                }
                            }
                        }
                    }
                }
                catch (Exception error)
                {
                    // An error for one entry is logged and the loop continues with the next entry.
                    _log.Write(error);
                }
            }

            // 残りはソースに存在しないため削除
            foreach (var fsi in fsiDictionary.Values)
            {
                AddAsDelete(ref historyItem, fsi, task);
            }

            _log.WriteProgress();
        }

        /// <summary>
        /// Records a destination entry for moving to history. For a directory, its contents are
        /// recorded in a separate task under the directory's own history node, so the children skip
        /// the path walk.
        /// </summary>
        private void AddAsDelete(ref DirectoryItem? historyItem, FileSystemInfo fsi, RecursiveTask task)
        {
            if (fsi is DirectoryInfo directory)
            {
                var historySubItem = AddAsDelete(ref historyItem, directory);
                task.Run(() =>
                {
                    foreach (var fsiValue in directory.EnumerateFileSystemInfos())
                    {
                        AddAsDelete(ref historySubItem, fsiValue, task);
                    }
                    _log.WriteProgress();
                });
            }
            else
            {
                AddAsDelete(ref historyItem, (FileInfo)fsi);
            }
        }

        private FileItem AddAsDelete(ref DirectoryItem? historyItem, FileInfo file)
        {
            return (FileItem)AddAsDelete(ref historyItem, file, parent => parent.Add(FsState.Delete, file, file.ToLinked()));
        }

        /// <summary>
        /// Used when Scan has already obtained the linked file during comparison.
        /// </summary>
        private FileItem AddAsDelete(ref DirectoryItem? historyItem, FileInfo file, FileInfo linkedFile)
        {
            return (FileItem)AddAsDelete(ref historyItem, file, parent => parent.Add(FsState.Delete, file, linkedFile));
        }

        /// <summary>
        /// Returns the new history node so the directory's children can be added under it.
        /// </summary>
        private DirectoryItem AddAsDelete(ref DirectoryItem? historyItem, DirectoryInfo directory)
        {
            return (DirectoryItem)AddAsDelete(ref historyItem, directory, parent => parent.Add(FsState.Delete, directory));
        }

        /// <summary>
        /// Example: with destination "/dst" and historyItem null, "/dst/a/b/c.txt" splits into a, b
        /// and c.txt. Nodes for a and b are found or added as Base items pointing at history/a and
        /// history/a/b, historyItem becomes the b node, and c.txt is added under it as Delete.
        /// </summary>
        private FileSystemItem AddAsDelete(ref DirectoryItem? historyItem, FileSystemInfo fsi, Func<DirectoryItem, FileSystemItem> addLastItem)
        {
            string[]? pathSplit;
            if (historyItem is null)
            {
                // 削除時に存在するかを確認しなくて良いため削除パスで分割する
                pathSplit = fsi.FullName[_rootLength..].Split(Path.DirectorySeparatorChar);
            }
            else
            {
                pathSplit = null;
            }

            // 履歴ディレクトリの探索中にファイル移動するためロック
            lock (_lock)
            {
                var item = historyItem ?? _historyRoot;
                if (pathSplit is not null)
                {
                    for (var i = 0; i < pathSplit.Length - 1; ++i)
                    {
                        if (!item.Items.TryGetValue(pathSplit[i], out var newItem))
                        {
                            // Base nodes only group children; Delete walks through them without
                            // moving them.
                            newItem = item.Add(FsState.Base, new DirectoryInfo(Path.Combine([_historyDirectoryName, .. pathSplit.Take(i + 1)])));
                        }
                        item = (DirectoryItem)newItem;
                    }

                    // Written back through ref so the caller's later deletes in the same directory
                    // start from here.
                    historyItem = item;
                }
                return addLastItem(item);
            }
        }

        /// <summary>
        /// Replaces a newly created destination directory with a move of a pending-delete directory
        /// whose content matches, so a renamed or relocated folder is moved instead of copied
        /// again.
        /// </summary>
        private void ConsolidateDirectory()
        {
            _log.BeginProcess("ディレクトリ操作を統合しています...");

            DirectoryItem[] createItems = [];
            var deleteDictionary = new ListDictionary<int, DirectoryItem>();
            // The two branches work on different trees and run in parallel.
            Parallel.Invoke(
                () =>
                {
                    _root.RemoveUnused();
                    _root.SetHashCodeAndItemCount(FsState.Create);
                    // Largest subtrees come first, so a whole moved tree is matched before any of
                    // its subdirectories could be matched alone.
                    createItems = [.. _root.EnumerateDirectories(FsState.Create).OrderByDescending(item => item.ItemCount)];
                },
                () =>
                {
                    _historyRoot.SetHashCodeAndItemCount(FsState.Delete);
                    foreach (var item in _historyRoot.EnumerateDirectories(FsState.Delete))
                    {
                        // Directories are grouped by hash; ContentEquals below confirms the match
                        // among entries that share a hash.
                        deleteDictionary.Add(item.HashCode, item);
                    }
                }
                );

            // 同一名かつ内容が一致する削除ディレクトリを優先し、
            // 見つからない場合は内容が一致する削除ディレクトリを探す。
            foreach (var createItem in createItems)
            {
                List<DirectoryItem>? deleteItems;
                // Entries whose state is no longer Create or Delete are skipped.
                if (createItem.State == FsState.Create && deleteDictionary.TryGetValue(createItem.HashCode, out deleteItems))
                {
                    var deleteItem = deleteItems.Find(item => item.State == FsState.Delete && item.Directory.Name == createItem.Directory.Name && item.ContentEquals(createItem));
                    if (deleteItem is null)
                    {
                        deleteItem = deleteItems.Find(item => item.State == FsState.Delete && item.ContentEquals(createItem));
                    }

                    if (deleteItem is not null)
                    {
                        deleteItems.Remove(deleteItem);
                        // The move takes the deleted directory's current location as its source,
                        // and takes the destination name, attributes and parent from the create
                        // item.
                        var moveItem = new DirectoryItem(FsState.Move, deleteItem.Directory, createItem.DestinationName, createItem.MainAttributes, createItem.Parent);
                        createItem.Replace(moveItem);
                        deleteItem.Remove();
                        // Keyed by the upper-cased current path so RenameIfExists can find it by
                        // path.
                        _moves.Add(moveItem.Directory.FullName.ToUpper(), moveItem);
                    }
                }
            }

            _log.EndProcess();
        }

        /// <summary>
        /// Turns a copy into a move of an existing destination file when a pending deletion has the
        /// same key built from time and length through _fileDate.
        /// </summary>
        private void ConsolidateFile()
        {
            _log.BeginProcess("ファイル操作を統合しています...");

            var deleteDictionary = new ListDictionary<ValueTuple<DateTime, long>, FileItem>();
            foreach (var deleteItem in _historyRoot.EnumerateFiles(FsState.Delete))
            {
                deleteDictionary.Add(deleteItem.CreateTimeLengthKey(_fileDate), deleteItem);
            }

            foreach (var copyItem in _root.EnumerateFiles(FsState.Copy))
            {
                try
                {
                    if (deleteDictionary.TryGetValue(copyItem.CreateTimeLengthKey(_fileDate), out var deleteItems))
                    {
                        // 属性はハードリンクの場合に実体ファイルとハードリンクファイルが異なる可能性がある
                        var deleteItem = deleteItems.Find(item => (item.File == item.LinkedFile || item.MainAttributes == copyItem.MainAttributes) && item.File.Name == copyItem.File.Name);
                        if (deleteItem is null)
                        {
                            deleteItem = deleteItems.Find(item => (item.File == item.LinkedFile || item.MainAttributes == copyItem.MainAttributes) && item.HeaderFooterEquals(copyItem));
                        }

                        if (deleteItem is not null)
                        {
                            deleteItems.Remove(deleteItem);
                            var moveItem = new FileItem(FsState.Move, deleteItem.File, deleteItem.LinkedFile, copyItem.DestinationName, copyItem.MainAttributes, copyItem.Parent);
                            copyItem.Replace(moveItem);
                            deleteItem.Remove();
                            _moves.Add(moveItem.File.FullName.ToUpper(), moveItem);
                        }
                    }
                }
                catch (Exception error)
                {
                    _log.Write(error);
                }
            }

            _log.EndProcess();
        }

        /// <summary>
        /// Moves every Delete item of the history tree out of the destination into the history
        /// folder, one task per item.
        /// </summary>
        private void Delete()
        {
            _log.BeginProcess("ファイル・ディレクトリを削除しています...");

            using var recursiveTask = new RecursiveTask(_log, _token);
            recursiveTask.Run(() => Delete(_historyRoot, recursiveTask));

            _log.EndProcess();
        }

        private void Delete(DirectoryItem directoryItem, RecursiveTask task)
        {
            foreach(var item in directoryItem.Items.Values)
            {
                if (item.State == FsState.Base)
                {
                    task.Run(() => Delete((DirectoryItem)item, task));
                }
                else if (item.State == FsState.Delete)
                {
                    task.Run(() =>
                    {
                        try
                        {
                            if (item is DirectoryItem deleteDirectoryItem)
                            {
                                var deleteDirectoryName = deleteDirectoryItem.Directory.FullName.ToUpper();
                                // MoveWithRename receives both roots; the directory's new location
                                // is read back from Directory.FullName afterwards.
                                deleteDirectoryItem.Directory.MoveWithRename(_directoryName, _historyDirectoryName);
                                deleteDirectoryItem.State = FsState.Deleted;

                                lock (_lock)
                                {
                                    // Later Move items may still refer to paths inside this
                                    // directory; GetMovedName uses this entry to find them.
                                    _historyMoves.Add(deleteDirectoryName, deleteDirectoryItem.Directory.FullName);
                                }

                                _log.DirectoryDelete.Increment();
                            }
                            else
                            {
                                var deleteFileItem = (FileItem)item;
                                deleteFileItem.File.MoveWithRename(_directoryName, _historyDirectoryName);
                                deleteFileItem.State = FsState.Deleted;
                                _log.FileDelete.Increment();
                            }
                            _log.WriteProgress();
                        }
                        finally
                        {
                            // Invalidate runs even when the move throws.
                            item.Invalidate();
                        }
                    });
                }
            }

            // Children are cleared once their tasks are queued; each task keeps its own item
            // reference.
            directoryItem.Items.Clear();
        }

        /// <summary>
        /// ファイル移動操作
        /// </summary>
        private void Move()
        {
            // Runs Move items one after another; each item is removed in finally whether or not
            // its move succeeded.
            _log.BeginProcess("ファイル・ディレクトリを移動しています...");

            foreach (var item in _root.Enumerate(FsState.Move, false, false, _token))
            {
                try
                {
                    // The source may lie inside a directory that Delete moved into history, so its
                    // path is remapped first.
                    var source = GetMovedName(item.FileSystem.FullName);
                    var destination = item.GetDestinationFullName();
                    CreateDirectory(item.Parent);
                    // If another pending move source occupies the destination path, it is moved
                    // aside to a random name first, and its item keeps that new path for its own
                    // turn.
                    RenameIfExists(destination);

                    // ファイル、ディレクトリごとにインクリメントが必要
                    if (item is DirectoryItem)
                    {
                        var directory = new DirectoryInfo(source);
                        if (directory.GetMainAttributes() != item.MainAttributes)
                        {
                            // Attributes are set on the source before the move.
                            directory.SetMainAttributes(item.MainAttributes);
                            _log.DirectoryAttributesUpdate.Increment();
                        }
                        directory.MoveTo(destination);
                        _log.DirectoryMove.Increment();
                    }
                    else
                    {
                        var file = new FileInfo(source);
                        if (file.GetMainAttributes() != item.MainAttributes)
                        {
                            file.SetMainAttributes(item.MainAttributes);
                            _log.FileAttributesUpdate.Increment();
                        }

                        file.MoveTo(destination);
                        _log.FileMove.Increment();
                    }

                    _log.WriteProgress();
                }
                catch (Exception error)
                {
                    _log.Write(error);
                }
                finally
                {
                    item.Remove();
                }
            }

            // Both maps are used only up to this stage.
            _moves.Clear();
            _historyMoves.Clear();
            _log.EndProcess();
        }

        /// <summary>
        /// Example: if Delete recorded "/DST/OLD" as moved to H, then "/dst/old/x.txt" becomes H
        /// combined with "x.txt". Parents are checked from the nearest upward and the walk stops at
        /// the destination root.
        /// </summary>
        private string GetMovedName(string fullName)
        {
            var parentName = Path.GetDirectoryName(fullName);
            while (parentName is not null && parentName.Length > _rootLength)
            {
                if (_historyMoves.TryGetValue(parentName.ToUpper(), out var movedName))
                {
                    return Path.Combine(movedName, fullName[(parentName.Length + 1)..]);
                }
                parentName = Path.GetDirectoryName(parentName);
            }

            return fullName;
        }

        /// <summary>
        /// Creates missing Create-state ancestors first, top down, and marks each one Exists so it
        /// is created only once.
        /// </summary>
        private void CreateDirectory(DirectoryItem? item)
        {
            if (item is not null)
            {
                CreateDirectory(item.Parent);

                if (item.State == FsState.Create)
                {
                    // 並列に作成されるためロックして状態を再確認する。
                    lock (item)
                    {
                        if (item.State == FsState.Create)
                        {
                            // A pending move source sitting at this path is moved aside before the
                            // directory is created.
                            RenameIfExists(item.Directory.FullName);
                            item.Directory.Create();
                            _log.DirectoryCreate.Increment();

                            // Zero attributes leave the directory's default attributes in place.
                            if (item.MainAttributes != 0)
                            {
                                item.Directory.SetMainAttributes(item.MainAttributes);
                            }

                            item.State = FsState.Exists;
                        }
                    }
                }
            }
        }

        private void RenameIfExists(string fullName)
        {
            if (_moves.Count > 0 && _moves.TryGetValue(fullName.ToUpper(), out var item) && item.State == FsState.Move)
            {
                var directoryName = Path.GetDirectoryName(fullName) ?? throw new NullReferenceException();
                item.FileSystem.MoveTo(Path.Combine(directoryName, Guid.NewGuid().ToString("N")));
            }
        }

        /// <summary>
        /// Queues directory creations and file copies from the destination tree on a ConcurrentTask
        /// limited to _concurrentFiles.
        /// </summary>
        private void Copy()
        {
            using var task = new ConcurrentTask(_concurrentFiles, _log, _token);
            foreach (var item in _root.Enumerate(null, true, true, _token))
            {
                DirectoryItem? directoryItem = null;
                FileItem? fileItem = null;
                string? fileName = null;
                var exclusive = false;

                if (item.State == FsState.Create)
                {
                    directoryItem = (DirectoryItem)item;
                }
                else if (item.State == FsState.Copy)
                {
                    fileItem = (FileItem)item;
                    directoryItem = fileItem.Parent;
                    // Relative path under the source, reused as the relative destination path.
                    fileName = fileItem.File.GetRelativeName(_sourceDirectoryName);
                    // Files above _bufferSize run as exclusive tasks.
                    exclusive = fileItem.LinkedFile.Length > _bufferSize;
                }

                if (directoryItem != null || fileItem != null)
                {
                    task.Run(exclusive, async taskItem =>
                    {
                        // ディレクトリが存在する前提であるためディレクトリ作成と登録順を合わせている。
                        CreateDirectory(directoryItem);
                        await taskItem.WaitLastExclusiveTask();

                        if (fileItem != null && fileName != null)
                        {
                            taskItem.WriteLog(fileName);
                            fileItem.File.CopyTo(Path.Combine(_directoryName, fileName));
                            // The old destination file has reached history, so this copy is
                            // counted as one update instead of a delete plus a copy.
                            if (fileItem.UpdatePair != null && fileItem.UpdatePair.State == FsState.Deleted)
                            {
                                _log.FileDelete.Decrement();
                                _log.FileUpdate.Add(fileItem.LinkedFile.Length);
                            }
                            else
                            {
                                _log.FileCopy.Add(fileItem.LinkedFile.Length);
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Checks part of the backed-up files against the source on each run, resuming where the
        /// previous run stopped, and replaces any copy that differs.
        /// </summary>
        private void Verify()
        {
            var verifyFileName = Path.Combine(_directoryName, Histcopy._historyDirectoryName, "verify.json");
            var state = VerifyState.Read(verifyFileName, _log);

            var executionDate = DateTime.Now;
            // Example: 25 days since the last completed verification with a 100-day cycle gives
            // 0.25, so with 4,000,000 bytes scanned up to 1,000,000 bytes are checked. A recorded
            // date in the future clamps to 0, and 100 days or more clamps to 1.
            var ratio = Math.Clamp((executionDate - state.ExecutionDate).TotalDays / _verifyCycleDays, 0, 1);

            // 全体の容量 * 経過日数 / 検証周期
            var maxLength = (long)Math.Ceiling(_log.AllFile.Length * ratio);

            _log.BeginProcess("ファイルを検証しています...");
            using var task = new ConcurrentTask(_concurrentFiles, _log, _token);
            foreach (var file in VerifyFile.Enumerate(state.FileName, state.Position, maxLength, _sourceDirectoryName, _exclusion, _pathStartIndex, Histcopy._historyDirectoryName, _log, _token))
            {
                task.Run(file.Length > _bufferSize, async taskItem =>
                {
                    var sourceFile = new FileInfo(Path.Combine(_sourceDirectoryName, file.Name));
                    var destinationFile = new FileInfo(Path.Combine(_directoryName, file.Name));
                    bool restore;
                    using (var streamSet = await FileStreamSet.OpenAsync(sourceFile, destinationFile))
                    {
                        // A non-zero offset resumes a file partway through.
                        if (file.Offset > 0)
                        {
                            streamSet.Seek(file.Offset, SeekOrigin.Begin);
                        }
                        await taskItem.WaitLastExclusiveTask();

                        // Compares at most MaxReadLength bytes from the current stream positions.
                        restore = !await streamSet.EqualsAsync(file.MaxReadLength, _token);
                        if (_token.IsCancellationRequested)
                        {
                            // A cancelled comparison neither counts nor restores the file.
                            return;
                        }

                        _log.FileVerify.Add(file.Length);
                        _log.WriteProgress();
                    }

                    if (restore)
                    {
                        taskItem.WriteLog(file.Name);
                        // The differing copy is kept in history before the source is copied back;
                        // each restore makes Run return false.
                        destinationFile.MoveWithRename(_directoryName, _historyDirectoryName);
                        sourceFile.CopyTo(Path.Combine(_directoryName, file.Name));
                        _log.FileRestore.Add(file.Length);
                    }
                }, () =>
                {
                    if (!_token.IsCancellationRequested)
                    {
                        // Resume point for the next run: the file name and the byte just after the
                        // range checked here.
                        state.FileName = file.Name;
                        state.Position = file.Offset + file.Length;
                    }
                });
            }
            // Disposed here, before EndProcess and the state update, rather than at the end of the
            // method.
            task.Dispose();
            _log.EndProcess();

            // 中断されていなければ検証を完了として実行日時を更新する。
            if (!_token.IsCancellationRequested)
            {
                state.ExecutionDate = executionDate;
            }
            // The state is written even after cancellation, so the resume position is kept while
            // ExecutionDate keeps its previous value.
            state.Write(verifyFileName);
        }
    }
}
