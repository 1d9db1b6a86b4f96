/*
 * Translates English fault-finding guide text into Japanese by running a fixed list of
 * case-insensitive regular-expression replacements over the whole block, one after another. Each
 * replacement works on the output of the previous one, so a phrase that contains a shorter listed
 * phrase must be replaced before the shorter one. Any text that no pattern covers stays in
 * English, so a block can come back partly translated.
 */
using System;
using System.Web.Script.Serialization;
using System.Windows.Forms;

#pragma warning disable CS8625
namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        private static string TranslateJapaneseFaultFindingBlock(string text)
        {
            // Null, empty and whitespace-only text is returned as given, so null stays null and no
            // pattern runs on blank input.
            if (string.IsNullOrWhiteSpace(text)) return text;
            // The working copy is captured by the lambda below and rewritten in place by each
            // call.
            string r = text;

            // Each pattern is a regular expression, not plain text, so dots and plus signs in a
            // phrase must be escaped to match literally.
            Action<string, string> rep = (pattern, replacement) =>
            {
                // IgnoreCase lets a pattern match any casing, so "Answer", "answer" and "ANSWER"
                // are all replaced.
                r = System.Text.RegularExpressions.Regex.Replace(
                    r,
                    pattern,
                    replacement,
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            };

            // The headings use \b word boundaries so they match only whole words and not letters
            // inside longer words.
            rep(@"\bCONNECTION\b", "接続");
            rep(@"\bCHECK THIS STEP\b", "このステップを確認");
            rep(@"\bANSWER CHOICES\b", "回答選択");
            rep(@"\bFAULT REFERENCE\b", "故障参照");
            rep(@"\bFAULT GUIDE\b", "故障ガイド");
            rep(@"\bECU / WORKSHOP GUIDE\b", "ECU / ワークショップガイド");

            rep("Check battery voltage", "バッテリー電圧確認");
            rep("Check ECU supply and ground", "ECU電源とアース確認");
            rep("Check connector / pins / wiring", "コネクタ / ピン / 配線確認");
            rep("Check matching live parameter", "関連ライブパラメータ確認");
            rep("Run matching actuator test if available", "関連アクチュエータテストを実行");
            // Both "reread" and "re-read" are listed so that either spelling maps to the same
            // Japanese text.
            rep("Clear fault and reread ECU memory", "故障を消去してECUメモリを再読取");
            rep("Check ECU supply and ground", "ECU電源とアース確認");
            rep("Check connector / pins / wiring", "コネクタ / ピン / 配線確認");
            rep("Check matching live parameter", "関連ライブパラメータ確認");
            rep("Run matching actuator test if available", "関連アクチュエータテストを実行");
            rep("Clear fault and re-read ECU memory", "故障を消去してECUメモリを再読取");

            rep(
                "Verify ECU permanent supply, ignition supply and ground path",
                "ECU常時電源、イグニッション電源、アース経路を確認してください");

            rep(
                "Compare live supply/voltage values when the ECU exposes them",
                "ECUが値を公開している場合はライブ電源/電圧値と比較してください");

            rep(
                "Open live parameters and compare the related sensor/value/status with the real vehicle condition",
                "ライブパラメータを開き、関連するセンサー/値/状態を実車状態と比較してください");

            rep(
                "Import the matching actuator/cycle into this Fault Finding window",
                "一致するアクチュエータ/サイクルをこの故障診断ウィンドウに読み込んでください");

            rep(
                "Run it here with the normal SDx safety confirmation, without changing the main page",
                "メイン画面を変更せず、通常のSDx安全確認でここから実行してください");

            rep(
                "After the cause is repaired, clear the fault result and read the ECU memory again to confirm the fault does not return",
                "原因を修理した後、故障結果を消去し、ECUメモリを再読取して故障が再発しないことを確認してください");

            // Only the lead-in is replaced, so whatever follows "for" in the source stays after
            // the colon in the output.
            rep("Inspect the connector and wiring for", "コネクタと配線を点検してください:");

            rep(
                "Check ECU connector lock, water ingress, corrosion, pushed-back terminals, pin tension, broken wire near connector, and repair history",
                "ECUコネクタロック、水侵入、腐食、端子後退、端子保持力、コネクタ付近の断線、修理履歴を確認してください");

            rep(
                "Check the exact component mentioned in the fault text, then trace signal wire, supply wire and ground wire between component and ECU",
                "故障文に記載された部品を確認し、部品とECU間の信号線、電源線、アース線を追跡してください");

            // The string "\\+" reaches the regex as \+, so it matches the literal plus sign in
            // "short to +/ground".
            rep(
                "For CAN/K-line faults, check diagnostic/CAN line continuity and short to \\+/ground before replacing modules",
                "CAN/K-line故障では、モジュール交換前に診断/CANラインの導通と電源/アース短絡を確認してください");

            rep(
                "Use the matching wiring reference below when available for connector and pin checks",
                "利用可能な場合は、下記の一致する配線資料をコネクタ/ピン確認に使用してください");

            rep(
                "No exact involved live parameter matched this specific fault/check step",
                "この故障/確認ステップに完全一致する関連ライブパラメータはありません");

            rep("Involved Live Parameters for this fault", "この故障に関連するライブパラメータ");
            rep("Imported Actions / Cycles for this fault", "この故障に関連するアクション/サイクル");

            rep(
                "Select step 5 or click Import Actions to load matching actuators/cycles here",
                "ステップ5を選択するか、アクション読込をクリックして一致するアクチュエータ/サイクルをここに読み込んでください");

            rep("Current result", "現在の結果");

            rep(
                "Stop here: this answer identifies the likely cause",
                "ここで停止: この回答は原因候補を示しています");

            rep(
                "Repair/verify this item, then clear and re-read ECU memory",
                "この項目を修理/確認してから、故障を消去しECUメモリを再読取してください");

            rep("Continue to the next guided check", "次のガイド確認へ進んでください");
            // This runs after the "ANSWER CHOICES" heading has been translated, so it only catches
            // the remaining standalone uses of "Answer".
            rep("Answer", "回答");
            rep("OK", "OK");
            // The full "Not OK - likely cause found" label must be replaced before the bare "Not
            // OK" rule further down, or that rule would consume its start.
            rep("Not OK - likely cause found", "NG - 原因候補を検出");
            rep("SHOW LIVE", "ライブ表示");
            rep("MANUAL CHECK", "手動確認");
            rep("IMPORT ACTIONS", "アクション読込");
            // The plus sign is escaped here because an unescaped + would act as a quantifier and
            // the label would not match.
            rep(@"CLEAR \+ RE-READ", "消去 + 再読取");
            rep("Model plug type", "モデルプラグタイプ");
            rep("ECU diagnostic pin", "ECU診断ピン");
            rep("Supported under / also named", "対応名 / 別名");

            // The escaped final dot matches only a real period, so the Japanese full stop replaces
            // the sentence end.
            rep(
                "Verify battery/support voltage before diagnosis\\.",
                "診断前にバッテリー/サポート電圧を確認してください。");

            rep(
                "Use a stable power supply for any diagnostic work, coding, actuator testing, or clearing\\.",
                "診断、コーディング、アクチュエータテスト、消去作業では安定化電源を使用してください。");

            rep("General fault code", "一般故障コード");
            rep("start with live data", "ライブデータから開始");

            rep(
                "check whether the fault matches the real vehicle condition",
                "故障が実車状態と一致するか確認");

            rep(
                "run the related test where available",
                "利用可能な関連テストを実行");

            // The longer "then check connectors..." sentence comes before the shorter "check
            // connectors, wiring, power/ground" rule below, so the whole sentence is translated as
            // one unit.
            rep(
                "then check connectors, wiring, power/ground, and the component named in the fault",
                "その後、コネクタ、配線、電源/アース、故障文に記載された部品を確認");

            rep(
                "check connectors, wiring, power/ground",
                "コネクタ、配線、電源/アースを確認");

            rep("ECU / WORKSHOP GUIDE", "ECU / ワークショップガイド");
            rep("Selected ECU", "選択ECU");
            rep("System", "システム");
            rep("Reference", "参照");
            rep("Supported as", "対応名");
            rep("Model note", "モデル注記");
            rep("Supported SDx model overview", "対応SDxモデル概要");

            rep(
                "Connector/pins: use the selected model wiring/manual for exact connector number, terminal number and wire colour",
                "コネクタ/ピン: 正確なコネクタ番号、端子番号、配線色は選択モデルの配線図/マニュアルを使用してください");

            rep(
                "Do not replace parts before supply, ground, connector condition, live value and actuator/cycle checks are confirmed",
                "電源、アース、コネクタ状態、ライブ値、アクチュエータ/サイクル確認が完了するまで部品交換しないでください");

            rep(
                "Confirm OK when this check is correct\\.",
                "この確認が正常ならOKを選択してください。");

            rep(
                "Choose Not OK when this step finds the likely cause\\.",
                "このステップで原因が見つかった場合はNGを選択してください。");

            rep(
                "Follow the checklist and confirm OK / Not OK",
                "チェックリストに従ってOK確認 / NGを選択してください");

            rep(
                "Follow the checklist",
                "チェックリストに従ってください");

            // "complete" is matched first, so "Opening faults page complete" is not split by the
            // shorter "Opening faults page" rule on the next line.
            rep("Opening faults page complete", "故障ページを開きました");
            rep("Opening faults page", "故障ページを開いています");
            rep("Main Diagnostics complete", "メイン診断完了");
            // The phrase is split so that the text between "Select an ECU-specific" and "guided
            // procedure" stays as it is in the source.
            rep("Select an ECU-specific", "ECU固有の");
            rep("guided procedure", "ガイド手順");

            // This runs late, after every longer phrase that contains "Not OK", so it only
            // replaces the remaining short labels.
            rep("Not OK", "NG");
            // These whole-word rules come last, so the "CHECK THIS STEP", "Select step 5" and
            // "Current result" phrases have already been replaced and are not broken up.
            rep(@"\bSTEP\b", "ステップ");
            rep(@"\bRESULT\b", "結果");

            // The result is the working copy after all replacements. If no pattern matched, it is
            // the unchanged input.
            return r;
        }
    }
}
#pragma warning restore CS8625
