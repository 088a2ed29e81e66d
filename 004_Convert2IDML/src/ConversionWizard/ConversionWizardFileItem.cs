using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Convert2IDML.Utilities;

namespace Convert2IDML.ConversionWizard
{
    /// <summary>
    /// Bindable queue row. Every setter raises change notifications only when the value actually
    /// changes, and also raises the computed properties that depend on it, so the grid cells stay
    /// current.
    /// </summary>
    public sealed class ConversionWizardFileItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Start time and sealed duration are changed only through
        /// Begin/Finalize/ClearConversionTiming, which raise the time-column notifications.
        /// </summary>
        private DateTime? _conversionStartedAt;
        private TimeSpan? _conversionFinalDuration;
        private long? _sourceSizeKB;
        private long? _outputSizeKB;

        public enum StatusKind
        {
            Ready,
            Queued,
            Converting,
            Converted,
            Canceled,
            Errored
        }

        private StatusKind _status;
        private bool _isSelected;
        private string _lastErrorText;
        private string _lastWarningText;

        /// <summary>Stable identity for queue dock rows and converter files (not the disk path).</summary>
        public Guid Id { get; init; }

        public string SourcePath { get; init; }
        public string FileName { get; init; }
        public string ParentPath { get; init; }
        public string DocumentTypeTitle { get; init; }

        /// <summary>
        /// Human-readable document type version from content sniffing (e.g. PageMaker 6.5); null when unavailable.
        /// </summary>
        public string DocumentTypeVersionTitle { get; init; }

        public DateTime LastModified { get; init; }

        /// <summary>
        /// A status change refreshes the title and tooltip. The elapsed-time cells are refreshed
        /// through NotifyConversionTimeChanged.
        /// </summary>
        public StatusKind Status
        {
            get { return _status; }
            set
            {
                if (_status == value)
                    return;
                _status = value;
                OnPropertyChanged(nameof(Status));
                OnPropertyChanged(nameof(StatusTitle));
                OnPropertyChanged(nameof(StatusErrorTooltip));
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected == value)
                    return;
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        /// <summary>Source size in KB at add/refresh (see <see cref="ConversionWizardFileSize.SizeKB"/>).</summary>
        public long? SourceSizeKB
        {
            get { return _sourceSizeKB; }
            set
            {
                if (_sourceSizeKB == value)
                    return;
                _sourceSizeKB = value;
                OnPropertyChanged(nameof(SourceSizeKB));
                OnPropertyChanged(nameof(SourceSizeDisplay));
                OnPropertyChanged(nameof(SourceSizeSortValue));
            }
        }

        /// <summary>Converted package/file size in KB after successful conversion; otherwise null or best-effort on error.</summary>
        public long? OutputSizeKB
        {
            get { return _outputSizeKB; }
            set
            {
                if (_outputSizeKB == value)
                    return;
                _outputSizeKB = value;
                OnPropertyChanged(nameof(OutputSizeKB));
                OnPropertyChanged(nameof(OutputSizeDisplay));
                OnPropertyChanged(nameof(OutputSizeSortValue));
            }
        }

        /// <summary>Converter failure detail for hover tooltip only (not shown in dock/table cells).</summary>
        public string LastErrorText
        {
            get { return _lastErrorText; }
            set
            {
                if (_lastErrorText == value)
                    return;
                _lastErrorText = value;
                OnPropertyChanged(nameof(LastErrorText));
                OnPropertyChanged(nameof(StatusErrorTooltip));
            }
        }

        /// <summary>PDFCaldenix converter skip detail for hover tooltip only (not shown in dock/table cells).</summary>
        public string LastWarningText
        {
            get { return _lastWarningText; }
            set
            {
                if (_lastWarningText == value)
                    return;
                _lastWarningText = value;
                OnPropertyChanged(nameof(LastWarningText));
                OnPropertyChanged(nameof(StatusErrorTooltip));
            }
        }

        public DateTime? ConversionStartedAt
        {
            get { return _conversionStartedAt; }
        }

        /// <summary>Elapsed time on a terminal status row; set when the row leaves Converting.</summary>
        public TimeSpan? ConversionFinalDuration
        {
            get { return _conversionFinalDuration; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>WPF-bound status text (matches <see cref="StatusKind"/> names where unambiguous).</summary>
        public string StatusTitle
        {
            get
            {
                switch (Status)
                {
                    case StatusKind.Ready:
                        return "Ready";
                    case StatusKind.Converted:
                        return "Converted";
                    case StatusKind.Queued:
                        return "Queued";
                    case StatusKind.Converting:
                        return "Converting";
                    case StatusKind.Canceled:
                        return "Canceled";
                    case StatusKind.Errored:
                        return "Errored";
                    default:
                        return Status.ToString();
                }
            }
        }

        /// <summary>
        /// Error text shows only on Errored rows and warning text only on Converted rows. Any other
        /// combination returns null, so no tooltip appears even when stale text is still stored.
        /// </summary>
        public string StatusErrorTooltip
        {
            get
            {
                if (Status == StatusKind.Errored && !string.IsNullOrEmpty(LastErrorText))
                    return ConversionFailureLogFormatter.TruncateForTooltip(LastErrorText);
                if (Status == StatusKind.Converted && !string.IsNullOrEmpty(LastWarningText))
                    return ConversionFailureLogFormatter.TruncateForTooltip(LastWarningText);
                return null;
            }
        }

        /// <summary>
        /// Formatted Status-column elapsed time (empty when no timing yet).
        /// </summary>
        public string ConversionTimeDisplay
        {
            get
            {
                var duration = GetConversionDuration();
                if (!duration.HasValue)
                    return string.Empty;
                return ConversionWizardDurationFormatter.Format(duration.Value);
            }
        }

        /// <summary>
        /// Sort value for the Status column of the file list grid.
        /// While <see cref="ConversionWizardFileItem.Status"/> is <c>Converting</c> this is the elapsed time
        /// between the recorded conversion start and the current moment.
        /// For terminal statuses it remains the sealed <see cref="ConversionFinalDuration"/>.
        /// Null when no duration applies (e.g. before the row has recorded start/final timing).
        /// </summary>
        public double? ConversionTimeSortValue
        {
            get
            {
                var duration = GetConversionDuration();
                if (!duration.HasValue)
                    return null;
                return duration.Value.TotalSeconds;
            }
        }

        /// <summary>Source INPUT size as whole kilobytes; binds to the <c>Source Size</c> column of the file list grid.</summary>
        public string SourceSizeDisplay
        {
            get { return ConversionWizardFileSize.DisplayString(SourceSizeKB); }
        }

        /// <summary>Sort value for the Source Size column of the file list grid.</summary>
        public long? SourceSizeSortValue
        {
            get { return SourceSizeKB; }
        }

        /// <summary>Output OUTPUT package/file size as whole kilobytes; binds to the Output Size column of the file list grid.</summary>
        public string OutputSizeDisplay
        {
            get { return ConversionWizardFileSize.DisplayString(OutputSizeKB); }
        }

        public long? OutputSizeSortValue
        {
            get { return OutputSizeKB; }
        }

        /// <summary>
        /// File Type cell text: the document type title, followed by its version title when one is known.
        /// </summary>
        public string FullFileTypeTitle
        {
            get
            {
                if (!string.IsNullOrEmpty(DocumentTypeVersionTitle))
                {
                    return DocumentTypeTitle + " " + DocumentTypeVersionTitle;
                }

                return DocumentTypeTitle;
            }
        }

        /// <summary>
        /// Clears any earlier final duration, so a restarted row shows live time and not the
        /// previous run's result.
        /// </summary>
        public void BeginConversionTiming(DateTime? startedAt = default)
        {
            _conversionStartedAt = startedAt ?? DateTime.Now;
            _conversionFinalDuration = null;
            NotifyConversionTimeChanged();
        }

        /// <summary>
        /// Does nothing when no start was recorded. A negative span, for example when the system
        /// clock moved back, is clamped to zero.
        /// </summary>
        public void FinalizeConversionTiming(DateTime? endedAt = default)
        {
            if (!_conversionStartedAt.HasValue)
                return;
            var ended = endedAt ?? DateTime.Now;
            var duration = ended - _conversionStartedAt.Value;
            if (duration < TimeSpan.Zero)
                duration = TimeSpan.Zero;
            _conversionFinalDuration = duration;
            NotifyConversionTimeChanged();
        }

        public void ClearConversionTiming()
        {
            if (!_conversionStartedAt.HasValue && !_conversionFinalDuration.HasValue)
                return;
            _conversionStartedAt = null;
            _conversionFinalDuration = null;
            NotifyConversionTimeChanged();
        }

        /// <summary>
        /// Public so that a periodic refresh can move the live elapsed time of Converting rows
        /// forward.
        /// </summary>
        public void NotifyConversionTimeChanged()
        {
            OnPropertyChanged(nameof(ConversionTimeDisplay));
            OnPropertyChanged(nameof(ConversionTimeSortValue));
        }

        public void NotifyStatusPresentation()
        {
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(StatusTitle));
            OnPropertyChanged(nameof(StatusErrorTooltip));
        }

        /// <summary>Rows that are ready, converted, canceled or errored can be enqueued for conversion.</summary>
        public static bool IsConvertibleForEnqueue(StatusKind status)
        {
            switch (status)
            {
                case StatusKind.Ready:
                case StatusKind.Converted:
                case StatusKind.Canceled:
                case StatusKind.Errored:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Converted is enqueueable but is left out here because it offers the reconvert action
        /// instead.
        /// </summary>
        public static bool ShowsConvertThisFileAction(StatusKind status)
        {
            switch (status)
            {
                case StatusKind.Ready:
                case StatusKind.Canceled:
                case StatusKind.Errored:
                    return true;
                default:
                    return false;
            }
        }

        public static bool ShowsReconvertAction(StatusKind status)
        {
            return status == StatusKind.Converted;
        }

        /// <summary>
        /// Live elapsed time applies only while Converting. A sealed duration is returned only for
        /// Converted, Errored or Canceled, so Ready and Queued rows show nothing even if a duration
        /// is still held.
        /// </summary>
        private TimeSpan? GetConversionDuration()
        {
            if (Status == StatusKind.Converting && _conversionStartedAt.HasValue)
            {
                return DateTime.Now - _conversionStartedAt.Value;
            }

            if (_conversionFinalDuration.HasValue)
            {
                if (Status == StatusKind.Converted || Status == StatusKind.Errored || Status == StatusKind.Canceled)
                {
                    return _conversionFinalDuration;
                }
            }

            return null;
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
