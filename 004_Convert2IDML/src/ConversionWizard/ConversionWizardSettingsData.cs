/*
 * A settings bag whose defaults are searching the entire system with no folder list and ignoring
 * wizard outputs. The nullable members keep "never set" distinct from false or an empty list.
 */
using System.Collections.Generic;

namespace Convert2IDML.ConversionWizard;

internal sealed class ConversionWizardSettingsData
{
    public string SearchScopeMode { get; set; } = "entireSystem";
    public List<string> SearchFolders { get; set; } = [];
    public bool IgnoreWizardOutputs { get; set; } = true;
    public bool? ShowOnStartup { get; set; }
    public bool? ShowSearchCompleteSummary { get; set; }
    public bool? ShowLargeBatchWarning { get; set; }
    public List<string>? VisibleColumns { get; set; }
    public List<string>? IntroducedColumns { get; set; }
    public List<string>? SelectedSearchDocumentTypes { get; set; }
}
