/*
 * Keeps file items unique by source path, compared without regard to case, and finds them by Id;
 * entries can be removed only all at once through Clear.
 */
using System;
using System.Collections.Generic;

namespace Convert2IDML.ConversionWizard
{
    public sealed class ConversionWizardItemIndex
    {
        private readonly HashSet<string> _sourcePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<Guid, ConversionWizardFileItem> _byId = new Dictionary<Guid, ConversionWizardFileItem>();

        public int Count => _byId.Count;

        public bool TryAdd(ConversionWizardFileItem item)
        {
            if (item == null || string.IsNullOrEmpty(item.SourcePath))
                return false;

            // A path already present, even cased differently, is rejected before the Id map is
            // touched.
            if (!_sourcePaths.Add(item.SourcePath))
                return false;

            // An item that reuses an existing Id replaces the earlier map entry instead of
            // throwing.
            _byId[item.Id] = item;
            return true;
        }

        public ConversionWizardFileItem Find(Guid itemId)
        {
            return _byId.TryGetValue(itemId, out var item) ? item : null;
        }

        public void Clear()
        {
            _sourcePaths.Clear();
            _byId.Clear();
        }
    }
}
