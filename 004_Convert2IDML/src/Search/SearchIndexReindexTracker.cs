namespace Convert2IDML.Search
{
    /// <summary>
    /// Tracks when the reindexing report is allowed to be true: it opens when a
    /// rebuild's work has been accepted and clears only on an idle observation
    /// made after that, with no rebuild still open.
    /// </summary>
    public sealed class SearchIndexReindexTracker
    {
        /// <summary>
        /// Rebuild operations that have begun and not yet ended.
        /// </summary>
        public int OpenCount
        {
            get;
            private set;
        }

        /// <summary>
        /// True once a rebuild has been submitted and not yet cleared by an idle observation.
        /// </summary>
        public bool Submitted
        {
            get;
            private set;
        }

        /// <summary>
        /// True from the announcement until the verified clear.
        /// </summary>
        public bool IsUpdating
        {
            get;
            private set;
        }

        /// <summary>
        /// A rebuild starts.
        /// </summary>
        public void Begin()
        {
            // Begin leaves Submitted alone. A rebuild that ends without NoteSubmitted triggers the
            // watcher only if an earlier one was submitted.
            OpenCount++;
        }

        /// <summary>
        /// The rebuild's work has been accepted by the indexer.
        /// </summary>
        public void NoteSubmitted()
        {
            Submitted = true;
            IsUpdating = true;
        }

        /// <summary>
        /// An operation has ended, whatever its outcome. True when no operation is
        /// open and a submission is pending — the watcher then starts.
        /// </summary>
        public bool End()
        {
            // The count floors at zero, so an unmatched End cannot drive it negative.
            if (OpenCount > 0)
            {
                OpenCount--;
            }

            // Example: two rebuilds begun and one submitted. The first End returns false (one
            // still open), and the second returns true.
            return OpenCount == 0 && Submitted;
        }

        /// <summary>
        /// The watcher has observed the indexer idle. True when THIS call
        /// clears the switch.
        /// </summary>
        public bool NoteIdle()
        {
            // An idle observation while a rebuild is open, or before any submission, changes
            // nothing.
            if (OpenCount > 0 || !Submitted)
            {
                return false;
            }

            Submitted = false;
            bool wasUpdating = IsUpdating;
            IsUpdating = false;
            // Returns the previous IsUpdating, so only one caller raises Changed for a given
            // clear.
            return wasUpdating;
        }
    }
}
