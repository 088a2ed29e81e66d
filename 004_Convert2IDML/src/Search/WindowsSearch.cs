/*
 * Ties each product's license state to Windows Search. The license store keeps, per account and
 * product under HKLM, an expiration, a checksum and the expiration last reindexed for; when a
 * record is dropped or its expiration changes, it asks the SystemIndex catalog, through late-bound
 * COM, to reindex that product's file types in the user profile. Extensions still claimed by
 * another product whose record is in force are left out. WindowsSearchLicense reads the current
 * token from the main window and feeds Sync, progress goes to SearchIndexReindexActivity, and
 * WatchUntilIdle polls the catalog until it reports idle.
 */
namespace Convert2IDML.Search;

using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Convert2IDML.Melrenex;
using DriveInfo = System.IO.DriveInfo;
using Convert2IDML.Convert2IdmlBase;

public static class WindowsSearchCatalog
{
    /// <summary>
    /// CLSID of the catalog manager COM class, resolved at run time by both the reindex walk and
    /// the status check.
    /// </summary>
    const string CatalogManagerClsid = "7D096C5F-AC08-4F1F-BEB7-5C22C517CE39";

    /// <summary>
    /// Returns early for a null or empty list, a missing profile folder or a catalog that cannot be
    /// created; BeginSubmission is reached only after all of these checks, so the EndSubmission in
    /// the finally always has a matching start.
    /// </summary>
    public static void ReindexCurrentUserExtensions(IReadOnlyList<string> extensions)
    {
        if (extensions == null || extensions.Count == 0)
            return;

        string root;
        try
        {
            root = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }
        catch
        {
            return;
        }
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            return;

        object catalog = null;
        try
        {
            var type = Type.GetTypeFromCLSID(new Guid(CatalogManagerClsid));
            if (type == null)
                return;
            var manager = Activator.CreateInstance(type);
            // GetCatalog is called by name through late binding, asking for the SystemIndex
            // catalog.
            catalog = type.InvokeMember("GetCatalog", BindingFlags.InvokeMethod, null, manager, new object[] { "SystemIndex" });
        }
        catch
        {
            return;
        }
        if (catalog == null)
            return;

        SearchIndexReindexActivity.BeginSubmission();
        // Wanted extensions and file paths go through the same NormalizeExtension and are then
        // compared ignoring case.
        var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < extensions.Count; index++)
            wanted.Add(WindowsSearchRules.NormalizeExtension(extensions[index]));

        try
        {
        // Walks the whole profile tree, passing over folders and junctions that cannot be listed.
        // Any other exception from the enumeration ends the walk early and is swallowed by the
        // outer catch.
        foreach (var path in Directory.EnumerateFiles(root, "*.*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0, MatchType = MatchType.Win32 }))
        {
            var ext = WindowsSearchRules.NormalizeExtension(path);
            if (!wanted.Contains(ext))
                continue;
            try
            {
                var url = "file:///" + Path.GetFullPath(path).Replace('\\', '/');
                catalog.GetType().InvokeMember("ReindexMatchingURLs", BindingFlags.InvokeMethod, null, catalog, new object[] { url });
                // Only files whose reindex call did not throw are counted as submitted.
                SearchIndexReindexActivity.NoteSubmitted();
            }
            catch { }
        }
        }
        catch { }
        finally
        {
            // Ends the submission even when the walk stops on an exception.
            SearchIndexReindexActivity.EndSubmission();
        }
    }

    /// <summary>
    /// Polls once a second on a pool thread: it keeps waiting while a submission is still being
    /// walked, returns without NoteIdle if nothing is marked as updating, and otherwise calls
    /// NoteIdle once the catalog reads as idle. A failed status read only means another poll.
    /// </summary>
    internal static void WatchUntilIdle()
    {
        Task.Run(() =>
        {
            while (true)
            {
                Thread.Sleep(1000);
                if (SearchIndexReindexActivity.SubmissionInProgress)
                    continue;
                if (!SearchIndexReindexActivity.IsUpdating)
                    return;
                if (TryReadCatalogIdle(out var idle) && idle)
                    break;
            }
            SearchIndexReindexActivity.NoteIdle();
        });
    }

    /// <summary>
    /// GetCatalogStatus fills two out parameters, so both are marked by-reference through
    /// ParameterModifier and read back from args; the first being 0 counts as idle. Any failure
    /// returns false with idle left false.
    /// </summary>
    static bool TryReadCatalogIdle(out bool idle)
    {
        idle = false;
        try
        {
            var type = Type.GetTypeFromCLSID(new Guid(CatalogManagerClsid));
            if (type == null)
                return false;
            var manager = Activator.CreateInstance(type);
            var catalog = type.InvokeMember("GetCatalog", BindingFlags.InvokeMethod, null, manager, new object[] { "SystemIndex" });
            if (catalog == null)
                return false;
            var args = new object[] { 0, 0 };
            var modifiers = new ParameterModifier(2);
            modifiers[0] = true;
            modifiers[1] = true;
            catalog.GetType().InvokeMember("GetCatalogStatus", BindingFlags.InvokeMethod, null, catalog, args, new[] { modifiers }, null, null);
            idle = Convert.ToInt32(args[0]) == 0;
            return true;
        }
        catch
        {
            return false;
        }
    }
}

internal static class WindowsSearchLicense
{
    /// <summary>
    /// Exits quietly when there is no application, main window or settings object under the
    /// properties key, or when the document directory maps to no product; any exception is
    /// swallowed.
    /// </summary>
    public static void SyncCurrentProduct(MainWindow mainWindow)
    {
        try
        {
            if (Application.Current == null || mainWindow == null)
                return;
            var settings = Application.Current.Properties["XXMMAKRZSEAPPSETTINGS"] as IC2IdmlBase;
            if (settings == null)
                return;
            var product = WindowsSearchRules.FromDirectoryName(settings.DocumentDirectoryName());
            if (product == WindowsSearchProduct.None)
                return;

            // The token counts as readable only when both the data and its token are present;
            // otherwise Sync gets false, false and expiration 0.
            var tokenReadable = false;
            var hardExpired = false;
            long expiration = 0;
            var data = new MzUtilities(mainWindow).GetMzTokData();
            if (data != null && data.token != null)
            {
                tokenReadable = true;
                hardExpired = data.token.hardexpired;
                expiration = data.token.expiration;
            }
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            WindowsSearchLicenseStore.Sync(product, tokenReadable, hardExpired, expiration, now);
        }
        catch { }
    }
}

public static class WindowsSearchLicenseStore
{
    /// <summary>
    /// HKLM path holding one subkey per account, each with one subkey per product.
    /// </summary>
    const string RegistryRoot = @"Software\Talvevia\Search\Records";

    public static string RegistrySubKey(string accountName, WindowsSearchProduct product) =>
        RegistryRoot + @"\" + accountName + @"\" + WindowsSearchRules.RegistryName(product);

    /// <summary>
    /// Always removes the old per-product file first, then either deletes the record and queues a
    /// reindex when ShouldWriteRecord declines, or rewrites it; any exception is swallowed.
    /// </summary>
    public static void Sync(WindowsSearchProduct product, bool tokenReadable,
        bool hardExpired, long expirationUnixSeconds, long utcNowUnixSeconds)
    {
        if (product == WindowsSearchProduct.None)
            return;
        try
        {
            DeleteObsoleteFile(product);
            if (!WindowsSearchRules.ShouldWriteRecord(tokenReadable, hardExpired,
                    expirationUnixSeconds, utcNowUnixSeconds))
            {
                DeleteRegistry(product);
                QueueReindex(product, utcNowUnixSeconds);
                return;
            }
            var existing = ReadRegistry(product);
            // Reindexed holds the expiration for which a reindex was last queued: with stored 1000
            // and a new expiration of 2000 it becomes 2000 and a reindex is queued, while a later
            // call with 2000 rewrites the record without queuing.
            var reindexed = existing == null || existing.Reindexed != expirationUnixSeconds
                ? expirationUnixSeconds : existing.Reindexed;
            WriteRegistry(product, expirationUnixSeconds, reindexed);
            if (existing == null || existing.Reindexed != expirationUnixSeconds)
                QueueReindex(product, utcNowUnixSeconds);
        }
        catch { }
    }

    /// <summary>
    /// Reads the 64-bit HKLM view for the current account; a missing key or expiration gives null,
    /// a missing check reads as empty and a missing reindexed value as 0.
    /// </summary>
    static SearchRecord ReadRegistry(WindowsSearchProduct product)
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = root.OpenSubKey(RegistryPath(product), false);
        if (key == null)
            return null;
        var value = key.GetValue("expiration");
        if (value == null)
            return null;
        var expiration = Convert.ToInt64(value);
        var check = key.GetValue("check") as string ?? "";
        var reindexedValue = key.GetValue("reindexed");
        var reindexed = reindexedValue == null ? 0 : Convert.ToInt64(reindexedValue);
        return new SearchRecord(expiration, check, reindexed);
    }

    static bool RecordInForce(WindowsSearchProduct product, long utcNowUnixSeconds)
    {
        var record = ReadRegistry(product);
        if (record == null)
            return false;
        return WindowsSearchRules.RecordIsInForce(record.ExpirationUnixSeconds, record.Check, utcNowUnixSeconds);
    }

    /// <summary>
    /// The account name is the last segment of the profile path after trailing separators are
    /// trimmed, so C:\Users\acct\ gives acct.
    /// </summary>
    static string CurrentAccountName() =>
        Path.GetFileName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

    static string RegistryPath(WindowsSearchProduct product) =>
        RegistrySubKey(CurrentAccountName(), product);

    /// <summary>
    /// All three values are written on every call, with the check derived from the expiration
    /// alone.
    /// </summary>
    static void WriteRegistry(WindowsSearchProduct product, long expirationUnixSeconds, long reindexed)
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = root.CreateSubKey(RegistryPath(product), true);
        if (key == null)
            return;
        key.SetValue("expiration", expirationUnixSeconds, RegistryValueKind.QWord);
        key.SetValue("check", WindowsSearchRules.ChecksumHex(expirationUnixSeconds), RegistryValueKind.String);
        key.SetValue("reindexed", reindexed, RegistryValueKind.QWord);
    }

    /// <summary>
    /// Removes only this product's subkey; it does nothing if either name is empty or the account
    /// key is missing, and passing false keeps DeleteSubKey from throwing on a missing subkey.
    /// </summary>
    static void DeleteRegistry(WindowsSearchProduct product)
    {
        var value = WindowsSearchRules.RegistryName(product);
        var account = CurrentAccountName();
        if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(account))
            return;
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var records = root.OpenSubKey(RegistryRoot + @"\" + account, true);
        if (records == null)
            return;
        records.DeleteSubKey(value, false);
    }

    static void DeleteObsoleteFile(WindowsSearchProduct product)
    {
        var value = WindowsSearchRules.RegistryName(product);
        if (string.IsNullOrEmpty(value))
            return;
        var file = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Talvevia", "Search", value + ".search.dat");
        if (File.Exists(file))
            File.Delete(file);
    }

    /// <summary>
    /// Keeps the product's extensions not covered by another product with a record in force, and
    /// starts the profile walk on a pool thread only if any remain, so Sync does not wait for it.
    /// </summary>
    static void QueueReindex(WindowsSearchProduct product, long utcNowUnixSeconds)
    {
        var cleared = new List<string>();
        foreach (var extension in WindowsSearchRules.ExtensionsFor(product))
        {
            if (CoveredByAnotherProduct(product, extension, utcNowUnixSeconds))
                continue;
            cleared.Add(extension);
        }
        if (cleared.Count == 0)
            return;

        Task.Run(() => WindowsSearchCatalog.ReindexCurrentUserExtensions(cleared));
    }

    /// <summary>
    /// Checks the products other than self that claim the extension; one with a record in force is
    /// enough to skip it.
    /// </summary>
    static bool CoveredByAnotherProduct(WindowsSearchProduct self, string extension, long utcNowUnixSeconds)
    {
        foreach (var other in new[] { WindowsSearchProduct.OmniCaldenix, WindowsSearchProduct.FenleLio, WindowsSearchProduct.QXPCaldenix })
        {
            if (other == self || !WindowsSearchRules.Claims(other, extension))
                continue;
            if (RecordInForce(other, utcNowUnixSeconds))
                return true;
        }
        return false;
    }
}

/// <summary>
/// Values read back from a registry record; a null check is kept as empty.
/// </summary>
public sealed class SearchRecord
{
    public SearchRecord(long expirationUnixSeconds, string check, long reindexed)
    {
        ExpirationUnixSeconds = expirationUnixSeconds;
        Check = check ?? "";
        Reindexed = reindexed;
    }
    public long ExpirationUnixSeconds { get; }
    public string Check { get; }
    public long Reindexed { get; }
}
