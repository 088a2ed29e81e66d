using System;

namespace Convert2IDML.Search
{
    /// <summary>
    /// The switch's own announcement of reindexing, posted once submissions
    /// land and cleared only once the indexer is confirmed idle.
    /// </summary>
    public static class SearchIndexReindexActivity
    {
        /// <summary>
        /// Gate guards Tracker and _watching. Changed is raised only after the lock is released, so
        /// handlers never run while the lock is held.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly SearchIndexReindexTracker Tracker = new SearchIndexReindexTracker();
        private static bool _watching;

        /// <summary>
        /// Fires when IsUpdating changes.
        /// </summary>
        public static event Action Changed;

        public static bool IsUpdating
        {
            get
            {
                lock (Gate)
                {
                    return Tracker.IsUpdating;
                }
            }
        }

        /// <summary>
        /// True while a rebuild is open, whether or not it has been announced.
        /// </summary>
        public static bool SubmissionInProgress
        {
            get
            {
                lock (Gate)
                {
                    return Tracker.OpenCount > 0;
                }
            }
        }

        /// <summary>
        /// A new rebuild starts.
        /// </summary>
        public static void BeginSubmission()
        {
            lock (Gate)
            {
                Tracker.Begin();
            }
        }

        /// <summary>
        /// The indexer has accepted this rebuild's work; announces the update if it
        /// was not already announced.
        /// </summary>
        public static void NoteSubmitted()
        {
            bool startedAnnouncing = false;
            lock (Gate)
            {
                bool wasUpdating = Tracker.IsUpdating;
                Tracker.NoteSubmitted();
                // Changed fires only when IsUpdating goes from false to true; a further submission
                // while already updating raises nothing.
                startedAnnouncing = !wasUpdating && Tracker.IsUpdating;
            }

            if (startedAnnouncing)
            {
                Changed?.Invoke();
            }
        }

        /// <summary>
        /// Releases one rebuild's hold and starts the idle watcher when the last
        /// announced rebuild has ended.
        /// </summary>
        public static void EndSubmission()
        {
            bool startWatcher = false;
            lock (Gate)
            {
                // _watching keeps it to one watcher at a time, even when several rebuilds end
                // before the indexer goes idle.
                if (Tracker.End() && !_watching)
                {
                    _watching = true;
                    startWatcher = true;
                }
            }

            if (startWatcher)
            {
                WindowsSearchCatalog.WatchUntilIdle();
            }
        }

        /// <summary>
        /// Called after a verified-idle observation: clears the switch unless a
        /// rebuild is still open — see SearchIndexReindexTracker.NoteIdle.
        /// </summary>
        public static void NoteIdle()
        {
            bool cleared;
            lock (Gate)
            {
                // A rebuild begun since the watcher started keeps the switch on.
                if (Tracker.OpenCount > 0)
                {
                    return;
                }

                cleared = Tracker.NoteIdle();
                // Reset here so that a later EndSubmission can start a fresh watcher.
                _watching = false;
            }

            if (cleared)
            {
                Changed?.Invoke();
            }
        }
    }
}
