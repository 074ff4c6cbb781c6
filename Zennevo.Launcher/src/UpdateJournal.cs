/*
 * Update journal records: the previous receipt, a commit flag, and each file's path, whether it
 * existed and whether it was prepared.
 */
using System.Collections.Generic;

namespace Zennevo.Launcher
{
    sealed class UndoFile { public string Path { get; set; } public bool Existed { get; set; } public bool Prepared { get; set; } }
    sealed class UpdateJournal { public string PreviousReceipt { get; set; } public bool Committed { get; set; } public List<UndoFile> Files { get; set; } = new List<UndoFile>(); }
}
