/*
 * Carries the dialog's OK result to Plugin: the checked mappings, whether the check should be
 * turned off for this solution, and the chosen link or copy action.
 */
using System;

namespace PluginDTE.SymLink.Data
{
    internal class SelectedItemsEventArgs : EventArgs
    {
        public FileMappingItem[] SelectedItems { get; private set; }
        public bool DisabledForSolution { get; private set; }

        public ActionType ActionType { get; private set; }

        public SelectedItemsEventArgs(FileMappingItem[] selectedItems, bool disabledForSolution, ActionType action)
        {
            DisabledForSolution = disabledForSolution;
            SelectedItems = selectedItems;
            ActionType = action;
        }
    }
}
