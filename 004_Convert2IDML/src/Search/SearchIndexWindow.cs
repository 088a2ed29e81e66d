/*
 * Builds a fixed-size WPF window that lists, for one product, the document types it covers and how
 * many files of each the Windows Search index holds, plus a total. SearchIndexRows filters a
 * static catalog by product, and the window builds one grid row per kept entry in the same order,
 * so each count TextBlock lines up by index with the count array a read returns. A read starts on
 * load and on Refresh: it clears the display, runs the queries on a pool thread and hands the
 * result back through the dispatcher. Notes on licensing, reindexing and content indexing are
 * shown or hidden from state held by other classes.
 */
namespace Convert2IDML.Search;

using System;
using System.Collections.Generic;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

public static class SearchIndexRows
{
    /// <summary>
    /// Each entry carries a display label, its extensions and the product flags it is created with;
    /// For keeps an entry when its Shows method accepts the product, and the array order becomes
    /// the window's row order.
    /// </summary>
    static readonly SearchIndexRow[] Catalog =
    {
        new("Adobe Illustrator", ["ai"], omniCaldenix:true),
        new("Adobe InDesign", ["indd"], omniCaldenix:true, fenleLio:true),
        new("Adobe InDesign Template", ["indt"], fenleLio:true),
        new("Adobe Photoshop", ["psd"], omniCaldenix:true),
        new("Affinity", ["af", "afdesign"], omniCaldenix:true),
        new("Affinity Publisher", ["afpub"], omniCaldenix:true),
        new("IDML", ["idml"], fenleLio:true, omniCaldenix:true),
        new("Microsoft Publisher", ["pub"], omniCaldenix:true),
        new("MZJSON", ["mzjson"], omniCaldenix:true),
        new("QuarkXPress", ["qxp", "qxd"], omniCaldenix:true, qxpCaldenix:true),
        new("QuarkXPress Template", ["qxt", "qpt"], qxpCaldenix:true)
    };

    /// <summary>
    /// Exact, case-sensitive comparison; any other name, null included, yields None.
    /// </summary>
    public static WindowsSearchProduct ForBuild(string buildName)
    {
        if (buildName == "OMNIMARKZSE") return WindowsSearchProduct.OmniCaldenix;
        if (buildName == "FENLELIOSE") return WindowsSearchProduct.FenleLio;
        if (buildName == "QXPMARKZSE") return WindowsSearchProduct.QXPCaldenix;
        return WindowsSearchProduct.None;
    }

    /// <summary>
    /// Every product except None gets the tools menu.
    /// </summary>
    public static bool ShowsToolsMenu(WindowsSearchProduct product) =>
        product != WindowsSearchProduct.None;

    /// <summary>
    /// Keeps catalog order, so index i here is row i in the window and in the count array; a new
    /// list is built on each call.
    /// </summary>
    public static IReadOnlyList<SearchIndexRow> For(WindowsSearchProduct product)
    {
        var rows = new List<SearchIndexRow>();
        for (var index = 0; index < Catalog.Length; index++)
            if (Catalog[index].Shows(product))
                rows.Add(Catalog[index]);
        return rows;
    }

    /// <summary>
    /// Null or empty input gives 0; for counts {3, 0, 5} the result is 8.
    /// </summary>
    public static int Sum(IReadOnlyList<int> counts)
    {
        var total = 0;
        if (counts == null)
            return total;
        for (var index = 0; index < counts.Count; index++)
            total += counts[index];
        return total;
    }
}

/// <summary>
/// Each window is bound to one product, and its rows are fixed when it is constructed.
/// </summary>
public sealed class SearchIndexWindow : Window
{
    readonly WindowsSearchProduct _product;
    readonly IReadOnlyList<SearchIndexRow> _rows;
    /// <summary>
    /// _counts[i] shows the count for _rows[i].
    /// </summary>
    readonly TextBlock[] _counts;
    readonly TextBlock _total, _license, _stillUpdating, _contents, _status;
    readonly Button _refresh;
    /// <summary>
    /// Most recent successful result, kept so a failed read can put the previous numbers back.
    /// </summary>
    int[] _lastCounts;
    /// <summary>
    /// Cancels the outstanding background read; replaced by every read that starts and cancelled on
    /// close.
    /// </summary>
    CancellationTokenSource _read;
    /// <summary>
    /// Set while a read is in progress so Refresh cannot start an overlapping one; cleared only in
    /// FinishRead.
    /// </summary>
    bool _reading;

    public SearchIndexWindow(WindowsSearchProduct product)
    {
        _product = product;
        _rows = SearchIndexRows.For(product);

        Title = "Search Index";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        MinWidth = 420;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = true;

        // Line creates every note collapsed; these two are made visible once here and never
        // change, while the other three are switched by the Apply methods.
        var panel = new StackPanel { Margin = new Thickness(16) };
        _license = Line("Indexing is off until this app is licensed.");
        _stillUpdating = Line("Windows Search is still updating the index.");
        _contents = Line("Windows Search is not indexing file contents for one or more of these file types.");
        var excludedFoldersNote = Line("Folders excluded from Windows Search are not included.");
        var noMetadataNote = Line("Documents with no stored text or metadata are not included.");
        excludedFoldersNote.Visibility = Visibility.Visible;
        noMetadataNote.Visibility = Visibility.Visible;
        panel.Children.Add(_license);
        panel.Children.Add(_stillUpdating);
        panel.Children.Add(_contents);
        panel.Children.Add(excludedFoldersNote);
        panel.Children.Add(noMetadataNote);

        var grid = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
        _counts = new TextBlock[_rows.Count];
        for (var row = 0; row < _rows.Count; row++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var name = new TextBlock
            {
                Text = _rows[row].Name,
                Margin = new Thickness(0, 4, 8, 4)
            };
            var count = new TextBlock
            {
                Margin = new Thickness(0, 4, 0, 4),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            Grid.SetRow(name, row);
            Grid.SetColumn(name, 0);
            Grid.SetRow(count, row);
            Grid.SetColumn(count, 1);
            grid.Children.Add(name);
            grid.Children.Add(count);
            _counts[row] = count;
        }

        // The total goes in the grid row after the last catalog row, so with 3 rows it sits in
        // grid row 3.
        var totalRow = _rows.Count;
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var totalName = new TextBlock
        {
            Text = "Total",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 8, 8, 4)
        };
        _total = new TextBlock
        {
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 8, 0, 4),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        Grid.SetRow(totalName, totalRow);
        Grid.SetColumn(totalName, 0);
        Grid.SetRow(_total, totalRow);
        Grid.SetColumn(_total, 1);
        grid.Children.Add(totalName);
        grid.Children.Add(_total);
        panel.Children.Add(grid);

        _status = new TextBlock { Margin = new Thickness(0, 12, 0, 0) };
        panel.Children.Add(_status);

        _refresh = new Button
        {
            Content = "Refresh",
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(0, 12, 0, 0),
            MinWidth = 90,
            Padding = new Thickness(12, 4, 12, 4)
        };
        _refresh.Click += (_, _) => BeginRead();
        panel.Children.Add(_refresh);
        Content = panel;

        // The event is static, so the handler is removed on Closed; otherwise the event would keep
        // the closed window reachable.
        SearchIndexReindexActivity.Changed += OnReindexChanged;
        Closed += (_, _) =>
        {
            SearchIndexReindexActivity.Changed -= OnReindexChanged;
            CancelRead();
        };
        // The first read waits until the window is loaded, and FinishRead drops any result that
        // arrives once it is no longer loaded.
        Loaded += (_, _) =>
        {
            ApplyStillUpdating();
            ApplyLicense();
            BeginRead();
        };
    }

    static TextBlock Line(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 4, 0, 0),
        Visibility = Visibility.Collapsed
    };

    /// <summary>
    /// When raised off the window's thread, the method queues itself on the dispatcher and does the
    /// work on that second call.
    /// </summary>
    void OnReindexChanged()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(OnReindexChanged);
            return;
        }
        ApplyStillUpdating();
    }

    void ApplyStillUpdating() =>
        _stillUpdating.Visibility = SearchIndexReindexActivity.IsUpdating
            ? Visibility.Visible : Visibility.Collapsed;

    void ApplyLicense() =>
        _license.Visibility = SearchIndexLicense.ShowIndexingOff(_product)
            ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Clears the old numbers, reapplies the license and content notes, then starts the count in
    /// the background; the button stays disabled until FinishRead runs.
    /// </summary>
    void BeginRead()
    {
        if (_reading)
            return;
        _reading = true;
        _refresh.IsEnabled = false;
        // License state is re-read on every refresh, not only on load.
        ApplyLicense();

        for (var row = 0; row < _counts.Length; row++)
            _counts[row].Text = "";
        _total.Text = "";
        _status.Text = "Updating…";
        // The content-indexing check runs synchronously on the UI thread before the background
        // count starts.
        ApplyContents(SearchIndexContents.Read(ExtensionsFor(_rows)));

        // Any earlier read is cancelled before its source is replaced, so its late result fails
        // the token check in FinishRead.
        CancelRead();
        _read = new CancellationTokenSource();
        var token = _read.Token;
        // Copying to a local keeps the background lambda from touching the window.
        var rows = _rows;

        // ContinueWith runs whether the task completed, faulted or was cancelled, and FinishRead
        // sorts those cases out on the UI thread; a token cancelled before the task starts yields
        // a cancelled task.
        Task.Run(() => CountRows(rows, token), token)
            .ContinueWith(task => Dispatcher.BeginInvoke(() => FinishRead(task, token)));
    }

    /// <summary>
    /// Flattens every row's extensions in row order; duplicates are kept.
    /// </summary>
    static List<string> ExtensionsFor(IReadOnlyList<SearchIndexRow> rows)
    {
        var all = new List<string>();
        for (var row = 0; row < rows.Count; row++)
        {
            var extensions = rows[row].Extensions;
            for (var index = 0; index < extensions.Count; index++)
                all.Add(extensions[index]);
        }
        return all;
    }

    /// <summary>
    /// Builds one query per row in row order, so CountAll's result index matches the row index, and
    /// stops before counting if the read was cancelled meanwhile.
    /// </summary>
    static int[] CountRows(IReadOnlyList<SearchIndexRow> rows, CancellationToken token)
    {
        var sql = new List<string>();
        for (var row = 0; row < rows.Count; row++)
            sql.Add(SearchIndexQuery.Sql(rows[row]));
        token.ThrowIfCancellationRequested();
        return SearchIndexCounter.CountAll(sql, token);
    }

    /// <summary>
    /// Ignores results from a superseded, cancelled or unloaded read. On failure the last good
    /// counts are put back and the status reports the error; on success they are stored and the
    /// status shows the local time in short general format.
    /// </summary>
    void FinishRead(Task<int[]> task, CancellationToken token)
    {
        if (!IsLoaded || token.IsCancellationRequested || task.IsCanceled)
            return;
        if (task.IsFaulted)
        {
            if (_lastCounts != null)
                ShowCounts(_lastCounts);
            _status.Text = "Couldn’t read the Windows Search index.";
        }
        else
        {
            _lastCounts = task.Result;
            ShowCounts(_lastCounts);
            _status.Text = "Updated " + DateTime.Now.ToString("g");
        }
        _reading = false;
        _refresh.IsEnabled = true;
    }

    /// <summary>
    /// Fills only as many rows as both arrays have, while the total sums every value in counts.
    /// </summary>
    void ShowCounts(int[] counts)
    {
        for (var row = 0; row < _counts.Length && row < counts.Length; row++)
            _counts[row].Text = counts[row].ToString();
        _total.Text = SearchIndexRows.Sum(counts).ToString();
    }

    /// <summary>
    /// Only the Shown state makes the note visible; any other value hides it.
    /// </summary>
    void ApplyContents(SearchIndexContentsState state) =>
        _contents.Visibility = state == SearchIndexContentsState.Shown
            ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Exceptions from Cancel or Dispose are swallowed, and the field is cleared either way so the
    /// next read makes a fresh source.
    /// </summary>
    void CancelRead()
    {
        if (_read == null)
            return;
        try
        {
            _read.Cancel();
            _read.Dispose();
        }
        catch { }
        _read = null;
    }
}
