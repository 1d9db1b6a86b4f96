/*
 * Turns an SCN procedure context into handling decisions and user-facing text. IsScnProcedure
 * decides whether a procedure counts as SCN. DetectAction picks one action from keywords, and that
 * action chooses both the dialog message and the backup/restore choice string. The title and log
 * prefix fall back to fixed text when the name is blank. All matching is case-insensitive
 * substring search on lowercased copies, with null fields treated as empty.
 */
using System;

namespace JallaLix
{
    internal static class JalvalixScnCoding
    {
        /// <summary>SCN / variant coding procedure detection.</summary>
        internal static bool IsScnProcedure(JalvalixScnProcedureContext ctx)
        {
            if (ctx == null) return false;
            string op = (ctx.OperationType ?? string.Empty).ToLowerInvariant();
            string nm = (ctx.Name ?? string.Empty).ToLowerInvariant();
            string pid = (ctx.ProcedureId ?? string.Empty).ToLowerInvariant();
            // A match in any one of the three fields is enough; for example, an operation type of
            // "SCN_WRITE" qualifies even with a blank name and id.
            return op.Contains("scn") || nm.Contains("scn") || pid.Contains("scn");
        }

        internal static JalvalixScnAction DetectAction(JalvalixScnProcedureContext ctx)
        {
            if (ctx == null) return JalvalixScnAction.GuidedChoice;
            string nm = (ctx.Name ?? string.Empty).ToLowerInvariant();
            string pid = (ctx.ProcedureId ?? string.Empty).ToLowerInvariant();
            // Checks run in priority order, so a name such as "restore read data" yields Restore
            // rather than ReadSave.
            if (nm.Contains("restore") || pid.Contains("restore")) return JalvalixScnAction.Restore;
            if (nm.Contains("read") || nm.Contains("save") || pid.Contains("read") || pid.Contains("save"))
                return JalvalixScnAction.ReadSave;
            // "coding" is tested only in the name, not the procedure id, so a name like "SCN
            // coding" with no earlier keyword yields Write.
            if (nm.Contains("write") || nm.Contains("coding") || pid.Contains("write"))
                return JalvalixScnAction.Write;
            // A null context or no matching keyword falls through to GuidedChoice, which shows the
            // general menu text and maps to an empty choice.
            return JalvalixScnAction.GuidedChoice;
        }

        internal static string BuildDialogTitle(JalvalixScnProcedureContext ctx)
        {
            // A whitespace-only name counts as blank and gets the fixed title.
            return !string.IsNullOrWhiteSpace(ctx?.Name) ? ctx.Name : "Mercedes SCN Coding";
        }

        internal static string BuildDialogMessage(JalvalixScnProcedureContext ctx, JalvalixScnAction action)
        {
            // Each message ends with this shared sentence after a blank line.
            string sub = "Confirm the connected ECU supports Mercedes SCN/variant coding.";
            switch (action)
            {
                case JalvalixScnAction.ReadSave:
                    return "SCN READ / SAVE: read current SCN-relevant variant data from ECU and save a restorable .kdsdx backup." +
                           Environment.NewLine + Environment.NewLine + sub;
                case JalvalixScnAction.Restore:
                    return "SCN RESTORE: load a verified .kdsdx SCN backup and restore variant coding to ECU. Operator ALLOW required before write." +
                           Environment.NewLine + Environment.NewLine + sub;
                case JalvalixScnAction.Write:
                    return "SCN WRITE: apply SCN coding change through guarded Real-mode backend live-forward. Save backup first." +
                           Environment.NewLine + Environment.NewLine + sub;
                default:
                    return "Mercedes SCN coding: read/save backup, restore previous SCN snapshot, or write SCN coding where supported." +
                           Environment.NewLine + Environment.NewLine + sub;
            }
        }

        internal static string MapBackupRestoreChoice(JalvalixScnAction action)
        {
            if (action == JalvalixScnAction.Restore) return "restore";
            if (action == JalvalixScnAction.ReadSave) return "backup";
            // Write and GuidedChoice have no backup/restore mapping and return an empty string.
            return string.Empty;
        }

        internal static string BuildLogPrefix(JalvalixScnProcedureContext ctx)
        {
            // A null context or blank name gives the prefix "Mercedes SCN: SCN coding".
            return "Mercedes SCN: " + (ctx != null && !string.IsNullOrWhiteSpace(ctx.Name) ? ctx.Name : "SCN coding");
        }
    }
}
