using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Convert2IDML.ConversionWizard;

    /// <summary>
    /// Decides which columns start visible when the wizard opens, and whether that choice needs
    /// to be re-saved for users who pre-date a column's introduction. Pure so the persisted-value
    /// compatibility rules can be tested without a filesystem or a window.
    /// </summary>
    public static class ConversionWizardVisibleColumnPreference
    {
        /// <summary>
        /// Resolves the visible set from what was persisted.
        ///
        /// <paramref name="savedVisible"/> is the user's saved choice (null/empty = none saved).
        /// <paramref name="savedIntroduced"/> is the set of columns the saved Visible value already
        /// accounted for; older builds never persisted it, so a null value means "unknown — treat
        /// every column as already accounted for", which preserves an existing user's layout exactly.
        /// </summary>
        public static HashSet<ConversionWizardColumn> Resolve(
            IReadOnlyList<string> savedVisible,
            IReadOnlyList<string> savedIntroduced,
            out bool shouldPersistVisible)
        {
            shouldPersistVisible = false;

            if (savedVisible == null || savedVisible.Count == 0)
            {
                return ConversionWizardColumnPreferences.DefaultVisible;
            }

            var resolved = ParseColumns(savedVisible);

            // The checkbox column is structural, never a user choice.
            resolved.Add(ConversionWizardColumn.Checkbox);

            var introduced = savedIntroduced == null
                ? new HashSet<ConversionWizardColumn>(ConversionWizardColumnPreferences.AllColumns)
                : ParseColumns(savedIntroduced);

            var newlyAdded = new HashSet<ConversionWizardColumn>(ConversionWizardColumnPreferences.AllColumns);
            newlyAdded.ExceptWith(introduced);

            // Only default-visible columns qualify. A column the user can add but that is hidden by
            // default is an intentional choice to keep the table lean, not something missed.
            newlyAdded.IntersectWith(ConversionWizardColumnPreferences.DefaultVisible);

            if (newlyAdded.Count > 0)
            {
                resolved.UnionWith(newlyAdded);
                shouldPersistVisible = true;
            }

            return resolved;
        }

        /// <summary>
        /// The persisted form of a set. Always walks <see cref="ConversionWizardColumnPreferences.AllColumns"/>
        /// rather than the set, so the stored value is deterministic.
        /// </summary>
        public static List<string> ToPersistedNames(IEnumerable<ConversionWizardColumn> columns)
        {
            return ConversionWizardColumnPreferences.AllColumns
                .Where(c => columns != null && columns.Contains(c))
                .Select(c => c.ToString())
                .ToList();
        }

        /// <summary>Every column this build knows about, in AllColumns order.</summary>
        public static List<string> AllIntroducedNames()
        {
            return ConversionWizardColumnPreferences.AllColumns.Select(c => c.ToString()).ToList();
        }

        /// <summary>
        /// Parses persisted column names, ignoring anything this build does not recognize so a
        /// downgrade cannot lose preferences for the columns it does know about.
        /// </summary>
        private static HashSet<ConversionWizardColumn> ParseColumns(IReadOnlyList<string> rawValues)
        {
            var parsed = new HashSet<ConversionWizardColumn>();
            foreach (var raw in rawValues)
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }

                if (Enum.TryParse<ConversionWizardColumn>(raw.Trim(), ignoreCase: true, out var column))
                {
                    parsed.Add(column);
                }
            }

            return parsed;
        }
    }

    /// <summary>
    /// Single source of truth for which wizard table columns exist, which are on by
    /// default, and how each is titled.
    /// </summary>
    public static class ConversionWizardColumnPreferences
    {
        /// <summary>Every column, in the order they are offered in Customize Columns.</summary>
        public static readonly ConversionWizardColumn[] AllColumns =
        {
            ConversionWizardColumn.Checkbox,
            ConversionWizardColumn.FileName,
            ConversionWizardColumn.ParentPath,
            ConversionWizardColumn.FileType,
            ConversionWizardColumn.LastModified,
            ConversionWizardColumn.SourceSize,
            ConversionWizardColumn.OutputSize,
            ConversionWizardColumn.Status,
            ConversionWizardColumn.ConversionTime
        };

        /// <summary>
        /// The set used on a fresh install and after Reset to Defaults. Keeps Source/Output size
        /// hidden so the table stays focused, while still being able to reach them through
        /// Customize Columns.
        /// </summary>
        public static HashSet<ConversionWizardColumn> DefaultVisible => new HashSet<ConversionWizardColumn>
        {
            ConversionWizardColumn.Checkbox,
            ConversionWizardColumn.FileName,
            ConversionWizardColumn.ParentPath,
            ConversionWizardColumn.FileType,
            ConversionWizardColumn.LastModified,
            ConversionWizardColumn.Status,
            ConversionWizardColumn.ConversionTime
        };

        public static string Title(ConversionWizardColumn column)
        {
            switch (column)
            {
                case ConversionWizardColumn.Checkbox: return "Selected";
                case ConversionWizardColumn.FileName: return "File Name";
                case ConversionWizardColumn.ParentPath: return "Parent Path";
                case ConversionWizardColumn.FileType: return "File Type";
                case ConversionWizardColumn.LastModified: return "Last Modified";
                case ConversionWizardColumn.SourceSize: return "Source Size";
                case ConversionWizardColumn.OutputSize: return "Output Size";
                case ConversionWizardColumn.Status: return "Status";
                case ConversionWizardColumn.ConversionTime: return "Conversion Time";
                default: return column.ToString();
            }
        }
    }
