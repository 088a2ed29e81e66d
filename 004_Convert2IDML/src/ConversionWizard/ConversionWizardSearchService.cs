/*
 * Walks directory trees on a background task looking for documents of the selected types, and
 * reports progress and each match through caller callbacks. SearchAsync clears the pause and
 * cancel flags, picks the roots from the scope and runs Enumerate on each root in turn. Enumerate
 * lists folders depth-first with an explicit stack, filters subfolders through
 * ShouldSkipNestedDirectory and files through TryMakeItem, which checks each candidate with a
 * per-search ValidationWorkerSession. Pause, Resume and Cancel can be called from another thread;
 * they only change flags under _lock, and the worker polls those flags before each directory and
 * each file.
 */
using System.IO;
using Convert2IDML.Utilities;
using Serilog;

namespace Convert2IDML.ConversionWizard;

public sealed class ConversionWizardSearchService
{
    /// <summary>
    /// Guards _isPaused, _isCancelled and _validationSession, which the caller's thread writes and
    /// the worker reads.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// The shortest gap between unforced progress reports, also used as the poll interval while
    /// paused.
    /// </summary>
    private const int ProgressThrottleMs = 100;
    /// <summary>
    /// Skipped at any depth; only the last path segment is compared, ignoring case.
    /// </summary>
    private static readonly HashSet<string> AnyDepthOsDirectoryNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "$Recycle.Bin",
        "System Volume Information"
    };

    /// <summary>
    /// Skipped only when the folder sits directly under a drive root, so "C:\Windows" is skipped
    /// but "D:\Projects\Windows" is searched.
    /// </summary>
    private static readonly HashSet<string> DriveRootOsDirectoryNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Windows",
        "Program Files",
        "Program Files (x86)",
        "ProgramData",
        "Recovery",
        "PerfLogs"
    };

    /// <summary>
    /// Skipped at any depth and counted as junk rather than as system folders.
    /// </summary>
    private static readonly HashSet<string> JunkDirectoryNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules",
        ".git"
    };

    /// <summary>
    /// Resolved once per process; it is empty when the folder can't be determined, which turns the
    /// temp-folder check off.
    /// </summary>
    private static readonly string LocalAppDataTempPath = ResolveLocalAppDataTempPath();

    private bool _isPaused;
    private bool _isCancelled;
    private CancellationTokenSource? _cts;
    private ValidationWorkerSession? _validationSession;

    /// <summary>
    /// Sets the flag before cancelling the token so ShouldStop sees the stop either way, and clears
    /// the pause so a worker sleeping in WaitIfPaused wakes up and exits.
    /// </summary>
    public void Cancel()
    {
        lock(_lock)
        {
            _isCancelled = true;
            _isPaused = false;
        }

        _cts?.Cancel();
        // Disposes the session now instead of waiting for the worker to finish. The worker's own
        // dispose call then disposes it again, which does nothing.
        DisposeValidationSession();
    }
    /// <summary>
    /// Takes effect at the worker's next check, so the file being handled finishes first.
    /// </summary>
    public void Pause()
    {
        lock(_lock)
        {
            _isPaused = true;
        }
    }
    public void Resume()
    {
        lock(_lock)
        {
            _isPaused = false;
        }
    }
    /// <summary>
    /// Called at the start of every search, so a Cancel issued before SearchAsync is cleared and
    /// doesn't stop the new run.
    /// </summary>
    public void Reset()
    {
        lock(_lock)
        {
            _isPaused = false;
            _isCancelled = false;
        }
    }

    /// <summary>
    /// Starts the search on the thread pool and returns its task; all three callbacks run on that
    /// worker thread, not on the caller's. onProgress gets the same Progress instance each time,
    /// and it keeps changing after the call returns. The final forced progress report and
    /// onComplete happen only when the search ran to the end without a cancel.
    /// </summary>
    public Task SearchAsync(
        Scope scope,
        HashSet<WizardDocumentType> selectedDocumentTypes,
        ConversionDestinationURL.OutputLocation outputLocation,
        bool ignoreWizardCreatedOutputs,
        Action<Progress>? onProgress,
        Action<ConversionWizardFileItem>? onMatch,
        Action? onComplete)
    {
        Reset();
        // Cancel acts on whichever source was stored last, so it reaches the run that is current.
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        return Task.Run(() =>
        {
            var progress = new Progress();
            // Shared by all roots, so a file reached from two overlapping selected folders is
            // scanned and reported once.
            var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var roots = RootPaths(scope);
            var skipCounters = new SkipCounters();
            var lastProgressUtc = DateTime.MinValue;
            var validationSession = new ValidationWorkerSession();
            // Published so that Cancel can dispose the session from the other thread while the
            // worker is still running.
            lock(_lock)
                _validationSession = validationSession;

            try
            {
                foreach(var root in roots)
                {
                    if(ShouldStop(token))
                        break;

                    Enumerate(
                        root,
                        ref progress,
                        ref lastProgressUtc,
                        seenPaths,
                        skipCounters,
                        selectedDocumentTypes,
                        outputLocation,
                        ignoreWizardCreatedOutputs,
                        validationSession,
                        onProgress,
                        onMatch,
                        token);
                }

                // Copied before the last report so the final progress carries the complete count
                // of files that couldn't be validated.
                progress.CouldntValidateCount = validationSession.CouldntValidateCount;

                if(!ShouldStop(token))
                {
                    onProgress?.Invoke(progress);
                    onComplete?.Invoke();
                }
            }
            finally
            {
                progress.CouldntValidateCount = validationSession.CouldntValidateCount;
                LogSkipCounters(skipCounters, validationSession.CouldntValidateCount);
                // Runs on every exit, including a cancel and an exception thrown from a callback.
                // Only this worker's own session is disposed, never that of a search started since.
                DisposeValidationSession(validationSession);
            }
        }, token);
    }

    /// <summary>
    /// With no argument, as when called from Cancel, it takes the current session; with an argument
    /// it disposes that one and clears the field only if the field still points to it. The field is
    /// swapped under the lock, but Dispose runs outside it.
    /// </summary>
    private void DisposeValidationSession(ValidationWorkerSession? own = null)
    {
        ValidationWorkerSession? session;
        lock(_lock)
        {
            session = own ?? _validationSession;
            if(_validationSession == session)
                _validationSession = null;
        }

        session?.Dispose();
    }

    /// <summary>
    /// True once Cancel has run or the token of this search is cancelled.
    /// </summary>
    private bool ShouldStop(CancellationToken token)
    {
        lock(_lock)
        {
            return _isCancelled || token.IsCancellationRequested;
        }
    }

    /// <summary>
    /// Blocks the worker while paused and rechecks every 100 ms. It returns at once when not
    /// paused, and also on a cancel, so the ShouldStop check that follows can end the walk.
    /// </summary>
    private void WaitIfPaused(CancellationToken token)
    {
        while(true)
        {
            lock(_lock)
            {
                if(_isCancelled || token.IsCancellationRequested || !_isPaused)
                    break;
            }

            Thread.Sleep(ProgressThrottleMs);
        }
    }

    /// <summary>
    /// For selected folders it keeps only those that exist now, so an empty or stale list yields no
    /// roots and the search completes at once with zero counts. For the entire system it takes
    /// every ready fixed or removable drive and falls back to "C:\" when none qualify.
    /// </summary>
    private static IReadOnlyList<string> RootPaths(Scope scope)
    {
        if(scope.Kind == ScopeKind.SelectedFolders)
            return scope.FolderPaths.Where(Directory.Exists).ToList();

        var drives = DriveInfo.GetDrives()
            .Where(static d => d.IsReady && (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable))
            .Select(static d => d.RootDirectory.FullName)
            .ToList();

        return drives.Count > 0 ? drives : ["C:\\"];
    }

    /// <summary>
    /// Walks one root depth-first. Each directory is resolved to the target of any link before the
    /// visited check, then listed, and its files are handled before its accepted subfolders are
    /// pushed; because it is a stack, the last listed subfolder is visited first. Stop and pause
    /// are checked before each directory and each file.
    /// </summary>
    private void Enumerate(
        string root,
        ref Progress progress,
        ref DateTime lastProgressUtc,
        HashSet<string> seenPaths,
        SkipCounters counters,
        HashSet<WizardDocumentType> selectedDocumentTypes,
        ConversionDestinationURL.OutputLocation outputLocation,
        bool ignoreWizardCreatedOutputs,
        ValidationWorkerSession validationSession,
        Action<Progress>? onProgress,
        Action<ConversionWizardFileItem>? onMatch,
        CancellationToken token)
    {
        string fullRoot;
        try
        {
            fullRoot = Path.GetFullPath(root);
        }
        catch (Exception ex)
        {
            LogFailedPath("root path resolve failed", root, ex);
            return;
        }

        if(!Directory.Exists(fullRoot))
        {
            LogFailedPath("root missing or inaccessible", fullRoot);
            return;
        }

        // One set per root. A directory reached twice within a root, such as through a junction
        // that loops back, is counted as a reparse skip; a junction or link is keyed by the
        // directory it leads to, so the loop is seen the first time round.
        var visitedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stack = new Stack<string>();
        stack.Push(fullRoot);

        while(stack.Count > 0)
        {
            if(ShouldStop(token))
                return;
            WaitIfPaused(token);
            if(ShouldStop(token))
                return;

            var dir = stack.Pop();
            string fullDir;
            string targetDir;
            try
            {
                fullDir = Path.GetFullPath(dir);
                // ResolveLinkTarget gives null for a plain directory, so that directory stands for
                // itself.
                targetDir = Directory.ResolveLinkTarget(fullDir, returnFinalTarget: true)?.FullName ?? fullDir;
            }
            catch (Exception ex)
            {
                LogFailedPath("directory path resolve failed", dir, ex);
                continue;
            }

            if(!visitedDirectories.Add(targetDir))
            {
                counters.ReparseSkipped++;
                continue;
            }

            // Returns false only when neither files nor subfolders could be listed; a listing
            // where only one half failed goes on with the half that was read.
            if(!TryListDirectory(fullDir, counters, out var files, out var subdirs))
                continue;

            foreach(var file in files)
            {
                if(ShouldStop(token))
                    return;
                WaitIfPaused(token);
                if(ShouldStop(token))
                    return;

                if(!TryGetAttributes(file, out var fileAttributes))
                {
                    LogFailedPath("file attribute read failed", file);
                    continue;
                }

                // Files with the System attribute are counted and never handed to validation.
                if((fileAttributes & FileAttributes.System) != 0)
                {
                    counters.SystemAttr++;
                    continue;
                }

                string fullFile;
                try
                {
                    fullFile = Path.GetFullPath(file);
                }
                catch (Exception ex)
                {
                    LogFailedPath("file path resolve failed", file, ex);
                    continue;
                }

                // Duplicates are found by full path, so ScannedCount counts distinct files only.
                if(!seenPaths.Add(fullFile))
                    continue;

                progress.ScannedCount++;
                progress.CurrentPath = fullFile;
                // Unforced: with the last report at 0 ms, a file at 60 ms isn't reported and a
                // file at 120 ms is.
                ReportProgress(ref progress, ref lastProgressUtc, onProgress, force: false);

                var item = TryMakeItem(
                    fullFile,
                    selectedDocumentTypes,
                    outputLocation,
                    ignoreWizardCreatedOutputs,
                    validationSession);
                // Refreshed after every validation so the next report shows the running count,
                // even for files that didn't match.
                progress.CouldntValidateCount = validationSession.CouldntValidateCount;
                if(item is null)
                    continue;

                progress.MatchCount++;
                // Forced, so the count the callback sees includes this match before onMatch
                // delivers the item.
                ReportProgress(ref progress, ref lastProgressUtc, onProgress, force: true);
                onMatch?.Invoke(item);
            }

            // Subfolders are filtered before they are pushed, so a skipped folder is never listed
            // and never enters the visited set.
            foreach(var sub in subdirs)
            {
                if(ShouldSkipNestedDirectory(sub, counters))
                    continue;
                stack.Push(sub);
            }
        }
    }

    /// <summary>
    /// Lists files and subfolders separately so that one failure doesn't lose the other. Returns
    /// true with both arrays when both listings work, true with an empty array in place of the
    /// failed one when only one works, and false when both fail; each failure case is counted and
    /// logged once for the directory.
    /// </summary>
    private static bool TryListDirectory(
        string directoryPath,
        SkipCounters counters,
        out string[] files,
        out string[] subdirs)
    {
        files = Array.Empty<string>();
        subdirs = Array.Empty<string>();

        var filesOk = TryGetEntries(() => Directory.GetFiles(directoryPath), out files);
        var dirsOk = TryGetEntries(() => Directory.GetDirectories(directoryPath), out subdirs);

        if(filesOk && dirsOk)
            return true;

        if(!filesOk && !dirsOk)
        {
            RecordListFailure(directoryPath, counters, partial: false);
            return false;
        }

        RecordListFailure(directoryPath, counters, partial: true);
        return true;
    }

    /// <summary>
    /// Turns any exception from the listing into false with an empty array; the specific catches
    /// and the general one all give the same result.
    /// </summary>
    private static bool TryGetEntries(Func<string[]> list, out string[] entries)
    {
        try
        {
            entries = list();
            return true;
        }
        catch(UnauthorizedAccessException)
        {
            entries = Array.Empty<string>();
            return false;
        }
        catch(DirectoryNotFoundException)
        {
            entries = Array.Empty<string>();
            return false;
        }
        catch(IOException)
        {
            entries = Array.Empty<string>();
            return false;
        }
        catch(Exception)
        {
            entries = Array.Empty<string>();
            return false;
        }
    }

    /// <summary>
    /// A folder whose listing failed counts as a reparse skip when it has the ReparsePoint
    /// attribute, and otherwise as access denied; if the attribute can't be read, it counts as
    /// access denied.
    /// </summary>
    private static void RecordListFailure(string directoryPath, SkipCounters counters, bool partial)
    {
        var isReparse = IsReparsePoint(directoryPath);
        if(isReparse)
            counters.ReparseSkipped++;
        else
            counters.AccessDeniedDirs++;

        var kind = partial
            ? isReparse ? "directory partial list failed (reparse)" : "directory partial list failed"
            : isReparse ? "directory list failed (reparse)" : "directory list failed";

        LogFailedPath(kind, directoryPath);
    }

    /// <summary>
    /// Decides whether a subfolder is pushed, testing in this order: unreadable attributes, System
    /// attribute, names skipped at any depth, names skipped under a drive root, junk names, then
    /// the local temp folder. The first test that matches decides which counter goes up.
    /// </summary>
    private static bool ShouldSkipNestedDirectory(string directoryPath, SkipCounters counters)
    {
        if(!TryGetAttributes(directoryPath, out var dirAttributes))
        {
            counters.AccessDeniedDirs++;
            LogFailedPath("directory attribute read failed", directoryPath);
            return true;
        }

        if((dirAttributes & FileAttributes.System) != 0)
        {
            counters.SystemAttr++;
            return true;
        }

        string leaf;
        string fullDir;
        try
        {
            fullDir = Path.GetFullPath(directoryPath);
            // Trailing separators are trimmed first, so a path that ends in a separator still
            // yields its last segment instead of an empty name.
            leaf = Path.GetFileName(fullDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }
        catch (Exception ex)
        {
            counters.AccessDeniedDirs++;
            LogFailedPath("directory path resolve failed", directoryPath, ex);
            return true;
        }

        // An empty leaf, as for a drive root, can't match any of the name lists, so the folder is
        // kept.
        if(string.IsNullOrEmpty(leaf))
            return false;

        if(AnyDepthOsDirectoryNames.Contains(leaf))
        {
            counters.SystemListDirs++;
            return true;
        }

        if(DriveRootOsDirectoryNames.Contains(leaf) && IsDriveRootChild(fullDir))
        {
            counters.SystemListDirs++;
            return true;
        }

        if(JunkDirectoryNames.Contains(leaf))
        {
            counters.JunkDirs++;
            return true;
        }

        // Compared as full paths, so only that exact temp folder is skipped and not other folders
        // named Temp.
        if(!string.IsNullOrEmpty(LocalAppDataTempPath) &&
           string.Equals(fullDir, LocalAppDataTempPath, StringComparison.OrdinalIgnoreCase))
        {
            counters.JunkDirs++;
            return true;
        }

        return false;
    }

    /// <summary>
    /// True when the parent equals the drive root: "C:\Windows" has root "C:\" and parent "C:\", so
    /// it matches, while "C:\Data\Windows" has parent "C:\Data" and doesn't. A root itself has a
    /// null parent, which gives false.
    /// </summary>
    private static bool IsDriveRootChild(string directoryPath)
    {
        var driveRoot = Path.GetPathRoot(directoryPath);
        var parent = Path.GetDirectoryName(directoryPath);
        return !string.IsNullOrEmpty(driveRoot)
               && !string.IsNullOrEmpty(parent)
               && string.Equals(parent, driveRoot, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any error while reading attributes counts as not a reparse point.
    /// </summary>
    private static bool IsReparsePoint(string path)
    {
        try
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryGetAttributes(string path, out FileAttributes attributes)
    {
        try
        {
            attributes = File.GetAttributes(path);
            return true;
        }
        catch
        {
            attributes = FileAttributes.None;
            return false;
        }
    }

    /// <summary>
    /// Does nothing without a callback. Otherwise unforced calls are dropped when less than 100 ms
    /// have passed since the last report sent, and every report sent, forced ones included,
    /// restarts that interval.
    /// </summary>
    private static void ReportProgress(ref Progress progress, ref DateTime lastProgressUtc, Action<Progress>? onProgress, bool force)
    {
        if(onProgress is null)
            return;

        var now = DateTime.UtcNow;
        if(!force && (now - lastProgressUtc).TotalMilliseconds < ProgressThrottleMs)
            return;

        lastProgressUtc = now;
        onProgress(progress);
    }

    private static void LogSkipCounters(SkipCounters counters, int couldntValidateCount)
    {
    }

    /// <summary>
    /// Logged at Information level with the reason and path, plus the exception type and message
    /// when one is given.
    /// </summary>
    private static void LogFailedPath(string reason, string path, Exception? ex = null)
    {
        if(ex is null)
            Log.Information("ConversionWizardSearch: {reason}: {path}", reason, path);
        else
            Log.Information("ConversionWizardSearch: {reason}: {path} ({exGetTypeName}: {exMessage})", reason, path, ex.GetType().Name, ex.Message);
    }

    /// <summary>
    /// LocalApplicationData joined with "Temp" and made absolute; any failure gives an empty
    /// string, which turns the temp-folder skip off.
    /// </summary>
    private static string ResolveLocalAppDataTempPath()
    {
        try
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if(string.IsNullOrEmpty(localAppData))
                return string.Empty;
            return Path.GetFullPath(Path.Combine(localAppData, "Temp"));
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Tallies for one search of skipped folders and files; only the worker's methods receive it.
    /// </summary>
    private sealed class SkipCounters
    {
        public int AccessDeniedDirs;
        public int SystemListDirs;
        public int SystemAttr;
        public int ReparseSkipped;
        public int JunkDirs;
    }

    /// <summary>
    /// Turns a file into a list item, or returns null when the file doesn't qualify. The extension
    /// and type checks run before validation, so files of other types are never validated, and the
    /// wizard-output filter comes after it. Files already converted to IDML get the Converted
    /// status and start unselected, with an output size when an existing destination is found; all
    /// others are Ready and selected.
    /// </summary>
    private static ConversionWizardFileItem? TryMakeItem(
        string sourcePath,
        HashSet<WizardDocumentType> selectedDocumentTypes,
        ConversionDestinationURL.OutputLocation outputLocation,
        bool ignoreWizardCreatedOutputs,
        ValidationWorkerSession validationSession)
    {
        // The long-path form is used for every later check and is stored as SourcePath.
        sourcePath = LongPathNames.ToLongPath(sourcePath);
        var ext = Path.GetExtension(sourcePath);
        if(!WizardDocumentTypeExtensions.TryParseExtension(ext, out var documentType))
            return null;

        if(!selectedDocumentTypes.Contains(documentType))
            return null;
        if(!ConversionWizardSupportedDocumentTypes.IsSupported(documentType))
            return null;

        var validation = validationSession.Validate(sourcePath, documentType);
        if(!validation.Valid)
            return null;

        if(ignoreWizardCreatedOutputs && ConversionDestinationURL.IsWizardCreatedOutput(sourcePath))
            return null;

        var isConverted = ConversionDestinationURL.IsConverted(sourcePath, outputLocation, "idml");
        var status = isConverted ? ConversionWizardFileItem.StatusKind.Converted : ConversionWizardFileItem.StatusKind.Ready;
        var lastModified = File.GetLastWriteTime(sourcePath);
        var versionText = validation.Version is { } v
            ? DocumentVersionDisplay.Format(documentType, v)
            : string.Empty;

        var sourceSizeKb = ConversionWizardFileSize.SizeKB(sourcePath);
        long? outputSizeKb = null;
        if(isConverted)
        {
            var destination = ConversionDestinationURL.ExistingDestination(sourcePath, outputLocation, "idml");
            if(!string.IsNullOrEmpty(destination))
                outputSizeKb = ConversionWizardFileSize.OutputPackageSizeKB(destination);
        }

        return new ConversionWizardFileItem
        {
            Id = Guid.NewGuid(),
            SourcePath = sourcePath,
            FileName = Path.GetFileName(sourcePath),
            ParentPath = Path.GetDirectoryName(sourcePath) ?? string.Empty,
            DocumentTypeTitle = documentType.Title(),
            DocumentTypeVersionTitle = versionText,
            LastModified = lastModified,
            Status = status,
            IsSelected = !isConverted,
            SourceSizeKB = sourceSizeKb,
            OutputSizeKB = outputSizeKb
        };
    }

    public enum ScopeKind
    {
        EntireSystem,
        SelectedFolders
    }

    /// <summary>
    /// FolderPaths is never null, because a missing list becomes empty; it is read only for
    /// SelectedFolders.
    /// </summary>
    public readonly struct Scope
    {
        public Scope(ScopeKind kind, IReadOnlyList<string>? folderPaths = null)
        {
            Kind = kind;
            FolderPaths = folderPaths ?? [];
        }

        public ScopeKind Kind { get; }
        public IReadOnlyList<string> FolderPaths { get; }
    }

    /// <summary>
    /// ScannedCount counts distinct files left after system files are removed; MatchCount counts
    /// the items passed to onMatch.
    /// </summary>
    public sealed class Progress
    {
        public int ScannedCount { get; set; }
        public int MatchCount { get; set; }
        public int CouldntValidateCount { get; set; }
        public string CurrentPath { get; set; } = string.Empty;
    }
}
