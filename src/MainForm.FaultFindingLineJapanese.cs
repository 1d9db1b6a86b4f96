/*
 * Translates one line of fault-finding screen text into Japanese in three stages. After the input
 * goes through ReleaseUiText, a blank result gives an empty string. A line that exactly equals a
 * known English label returns its fixed Japanese text. A line that starts with one of several
 * multilingual status phrases returns one fixed Japanese message. Any other line goes through an
 * ordered chain of regex replacements: known phrases are swapped in place, unmatched text stays as
 * it is, and the result is trimmed.
 */
#nullable disable
using System;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.IO.Compression;
using System.Web.Script.Serialization;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Static and stateless: the result depends only on the argument and on what ReleaseUiText
        /// returns for it.
        /// </summary>
        private static string TranslateFaultFindingLineJa(string text)
        {
            // Every check below works on the value returned by ReleaseUiText, not on the raw
            // argument.
            string line = ReleaseUiText(text);
            // Null, empty or whitespace-only text gives string.Empty rather than null, so callers
            // always get a non-null string.
            if (string.IsNullOrWhiteSpace(line)) return string.Empty;

            // These are whole-string comparisons that ignore case and do no trimming. "check
            // battery voltage" matches, but "Check battery voltage now" or a line with a leading
            // space falls through to the replacement stage.
            if (string.Equals(line, "Check battery voltage", StringComparison.OrdinalIgnoreCase)) return "バッテリー電圧確認";
            if (string.Equals(line, "Check ECU supply and ground", StringComparison.OrdinalIgnoreCase)) return "ECU電源とアース確認";
            if (string.Equals(line, "Check connector / pins / wiring", StringComparison.OrdinalIgnoreCase)) return "コネクタ / ピン / 配線確認";
            if (string.Equals(line, "Check matching live parameter", StringComparison.OrdinalIgnoreCase)) return "関連ライブパラメータ確認";
            if (string.Equals(line, "Run matching actuator test if available", StringComparison.OrdinalIgnoreCase)) return "関連アクチュエータテストを実行";
            // Both spellings, "reread" and "re-read", map to the same Japanese text.
            if (string.Equals(line, "Clear fault and reread ECU memory", StringComparison.OrdinalIgnoreCase) || string.Equals(line, "Clear fault and re-read ECU memory", StringComparison.OrdinalIgnoreCase)) return "故障を消去してECUメモリを再読取";
            if (string.Equals(line, "SHOW LIVE", StringComparison.OrdinalIgnoreCase)) return "ライブ表示";
            if (string.Equals(line, "MANUAL CHECK", StringComparison.OrdinalIgnoreCase)) return "手動確認";
            if (string.Equals(line, "IMPORT ACTIONS", StringComparison.OrdinalIgnoreCase)) return "アクション読込";
            if (string.Equals(line, "CLEAR + RE-READ", StringComparison.OrdinalIgnoreCase)) return "消去 + 再読取";
            // "OK" maps to itself, and the early return keeps it out of the replacement stage.
            if (string.Equals(line, "OK", StringComparison.OrdinalIgnoreCase)) return "OK";
            // Equals compares whole strings, so "Not OK - likely cause found" does not stop here
            // and is caught by the next check instead.
            if (string.Equals(line, "Not OK", StringComparison.OrdinalIgnoreCase)) return "NG";
            if (string.Equals(line, "Not OK - likely cause found", StringComparison.OrdinalIgnoreCase)) return "NG - 原因候補を検出";
            // This is a prefix match: optional leading whitespace, "Live-forward", then one of
            // several language variants ending on a word boundary. Anything after the match is
            // discarded. For example, "Live-forward ready for model X" returns the whole fixed
            // Japanese message.
            if (Regex.IsMatch(line, @"^\s*Live-forward\s+(is ready|ready|klar|er klar|pronto|è pronto|est prêt|está listo|bereit|ist bereit)\b", RegexOptions.IgnoreCase)) return "ライブフォワード準備完了。選択されたモデル/ECUの診断フローに従います。実車通信は診断フローから取得されます。オペレータはこのプログラムのガイド手順に従ってください。";
            // This is also a prefix match, so trailing text after any listed variant is dropped
            // and replaced by the single Japanese sentence.
            if (Regex.IsMatch(line, @"^\s*(ECU verbinden|Collegare prima la ECU|Connectez d'abord l'ECU|Conecte primero la ECU|Connect ECU first)\b", RegexOptions.IgnoreCase)) return "先にECUを接続してください。";
            // Trailing text is discarded here too; for example, "Read Faults (3)" gives just
            // "故障読取".
            if (Regex.IsMatch(line, @"^\s*(Fehler lesen|Leggi guasti|Lire défauts|Leer fallos|Read Faults)\b", RegexOptions.IgnoreCase)) return "故障読取";

            // Each replacement runs on the output of the one before it, so order matters. The full
            // "General fault code" sentence is replaced before its fragments are, so it is
            // translated as one unit rather than piece by piece.
            string translated = line;
            // Label patterns take in the colon and any spacing around it and emit a normalized ":
            // ". For example, "Selected ECU :  X" becomes "選択ECU: X" on the line that handles that
            // label.
            translated = Regex.Replace(translated, @"\bModel plug type\s*:\s*", "モデルプラグタイプ: ", RegexOptions.IgnoreCase);
            translated = Regex.Replace(translated, @"\bECU diagnostic pin\s*:\s*", "ECU診断ピン: ", RegexOptions.IgnoreCase);
            translated = Regex.Replace(translated, @"\bSupported under / also named\s*:\s*", "対応名 / 別名: ", RegexOptions.IgnoreCase);
            translated = Regex.Replace(translated, @"\bSelected ECU\s*:\s*", "選択ECU: ", RegexOptions.IgnoreCase);
            // "Supplier" and "Chassis" need trailing whitespace instead of a colon, so "Supplier
            // X" becomes "サプライヤ X".
            translated = Regex.Replace(translated, @"\bSupplier\s+", "サプライヤ ", RegexOptions.IgnoreCase);
            translated = Regex.Replace(translated, @"\bSystem\s*:\s*", "システム: ", RegexOptions.IgnoreCase);
            translated = Regex.Replace(translated, @"\bReference\s*:\s*", "参照: ", RegexOptions.IgnoreCase);
            translated = Regex.Replace(translated, @"\bChassis\s+", "シャシー ", RegexOptions.IgnoreCase);
            translated = Regex.Replace(translated, @"\bSupported as\s*:\s*", "対応名: ", RegexOptions.IgnoreCase);
            translated = Regex.Replace(translated, @"\bModel note\s*:\s*", "モデル注記: ", RegexOptions.IgnoreCase);
            // The final period is optional and is consumed when present, so a sentence matches
            // with or without its full stop.
            translated = Regex.Replace(translated, @"\bConnector/pins\s*:\s*use the selected model wiring/manual for exact connector number, terminal number and wire colour\.?", "コネクタ/ピン: 正確なコネクタ番号、端子番号、配線色は選択モデルの配線図/マニュアルを使用してください。", RegexOptions.IgnoreCase);
            translated = Regex.Replace(translated, @"\bDo not replace parts before supply, ground, connector condition, live value and actuator/cycle checks are confirmed\.?", "電源、アース、コネクタ状態、ライブ値、アクチュエータ/サイクル確認が完了するまで部品を交換しないでください。", RegexOptions.IgnoreCase);
            translated = Regex.Replace(translated, @"\bVerify ECU permanent supply, ignition supply and ground path\.?", "ECU常時電源、イグニッション電源、アース経路を確認してください。", RegexOptions.IgnoreCase);
            translated = Regex.Replace(translated, @"\bCompare live supply/voltage values when the ECU exposes them\.?", "ECUが値を公開している場合はライブ電源/電圧値と比較してください。", RegexOptions.IgnoreCase);
            translated = Regex.Replace(translated, @"\bOpen live parameters and compare the related sensor/value/status with the real vehicle condition\.?", "ライブパラメータを開き、関連するセンサー/値/状態を実車状態と比較してください。", RegexOptions.IgnoreCase);
            translated = Regex.Replace(translated, @"\bImport the matching actuator/cycle into this Fault Finding window\.?", "一致するアクチュエータ/サイクルをこの故障診断ウィンドウに読み込んでください。", RegexOptions.IgnoreCase);
            translated = Regex.Replace(translated, @"\bRun it here with the normal SDx safety confirmation, without changing the main page\.?", "メイン画面を変更せず、通常のSDx安全確認でここから実行してください。", RegexOptions.IgnoreCase);
            translated = Regex.Replace(translated, @"\bAfter the cause is repaired, clear the fault result and read the ECU memory again to confirm the fault does not return\.?", "原因を修理した後、故障結果を消去し、ECUメモリを再読取して故障が再発しないことを確認してください。", RegexOptions.IgnoreCase);
            // Only the introductory phrase is replaced. The list of items after it stays in its
            // original wording.
            translated = Regex.Replace(translated, @"\bInspect the connector and wiring for\s+", "コネクタと配線を点検してください: ", RegexOptions.IgnoreCase);
            translated = Regex.Replace(translated, @"\bCheck ECU connector lock, water ingress, corrosion, pushed-back terminals, pin tension, broken wire near connector, and repair history\.?", "ECUコネクタロック、水侵入、腐食、端子後退、端子保持力、コネクタ付近の断線、修理履歴を確認してください。", RegexOptions.IgnoreCase);
            translated = Regex.Replace(translated, @"\bCheck the exact component mentioned in the fault text, then trace signal wire, supply wire and ground wire between component and ECU\.?", "故障文に記載された部品を確認し、部品とECU間の信号線、電源線、アース線を追跡してください。", RegexOptions.IgnoreCase);
            translated = Regex.Replace(translated, @"\bFor CAN/K-line faults, check diagnostic/CAN line continuity and short to \+/ground before replacing modules\.?", "CAN/K-line故障では、モジュール交換前に診断/CANラインの導通と電源/アース短絡を確認してください。", RegexOptions.IgnoreCase);
            translated = Regex.Replace(translated, @"\bUse the matching wiring reference below when available for connector and pin checks\.?", "利用可能な場合は、下記の一致する配線資料をコネクタ/ピン確認に使用してください。", RegexOptions.IgnoreCase);
            translated = Regex.Replace(translated, @"\bNo exact involved live parameter matched this specific fault/check step\.?", "この故障/確認ステップに完全一致する関連ライブパラメータはありません。", RegexOptions.IgnoreCase);
            translated = Regex.Replace(translated, @"\bGeneral fault code\s*:\s*start with live data, check whether the fault matches the real vehicle condition, run the related test where available, then check connectors, wiring, power/ground, and the component named in the fault\.?", "一般故障コード: ライブデータから開始し、故障が実車状態と一致するか確認してください。利用可能な関連テストを実行し、コネクタ、配線、電源/アース、故障文に記載された部品を点検してください。", RegexOptions.IgnoreCase);
            // These fragments translate the same wording when it appears outside the full sentence
            // handled above. Text already turned into Japanese by that sentence can no longer
            // match them.
            translated = Regex.Replace(translated, @"\bstart with live data\b", "ライブデータから開始", RegexOptions.IgnoreCase);
            translated = Regex.Replace(translated, @"\bcheck whether the fault matches the real vehicle condition\b", "故障が実車状態と一致するか確認", RegexOptions.IgnoreCase);
            translated = Regex.Replace(translated, @"\brun the related test where available\b", "利用可能な関連テストを実行", RegexOptions.IgnoreCase);
            translated = Regex.Replace(translated, @"\bthen check connectors, wiring, power/ground, and the component named in the fault\b", "その後、コネクタ、配線、電源/アース、故障文に記載された部品を確認", RegexOptions.IgnoreCase);
            translated = Regex.Replace(translated, @"\bConfirm OK when this check is correct\.?", "この確認が正常ならOKを選択してください。", RegexOptions.IgnoreCase);
            translated = Regex.Replace(translated, @"\bChoose Not OK when this step finds the likely cause\.?", "このステップで原因が見つかった場合はNGを選択してください。", RegexOptions.IgnoreCase);
            // The short "Current result", "Answer" and "Live" labels are replaced after all the
            // longer sentences.
            translated = Regex.Replace(translated, @"\bCurrent result\s*:\s*", "現在の結果: ", RegexOptions.IgnoreCase);
            translated = Regex.Replace(translated, @"\bAnswer\s*:\s*", "回答: ", RegexOptions.IgnoreCase);
            translated = Regex.Replace(translated, @"\bLive\s*:\s*", "ライブ: ", RegexOptions.IgnoreCase);
            // Trim removes outer whitespace, including the trailing space added by a label
            // replacement: "Model note:" becomes "モデル注記: " and is returned as "モデル注記:".
            return translated.Trim();
        }
    }
}
