/*
 * Turns a fault definition into one plain-language repair hint for a beginner. Text stored with
 * the fault is preferred: first the translation for the selected fault language, then the entry
 * under key "ing", then the fault's own guide. Only when none of these is usable does it sort the
 * fault into a category by keywords and return a built-in hint. Built-in hints exist in Japanese,
 * Danish, Italian, French, Spanish, German and English, chosen by the selected UI language. Only
 * stored text is passed through CleanFaultGuideText; built-in hints are returned as written.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns an empty string for a null fault, or when the fault has no name, description,
        /// code, id or address to classify. Every other path returns non-empty text, because the
        /// final English hint has no condition.
        /// </summary>
        private string BuildFaultBeginnerGuide(FaultDef f)
        {
            if (f == null) return string.Empty;
            // The fault language decides which stored translation is used. The UI language, read
            // separately, decides which built-in hint is used, so the two can differ.
            string faultLang = SelectedFaultLanguageCode();
            string translated;
            string guideUiLang = SelectedUiLanguage();
            // Each flag is an exact, case-sensitive match against a UI language display name. Any
            // UI language not listed here gets the English built-in hints, unless it is Japanese
            // or the fault language is Japanese.
            bool plainDa = guideUiLang == "Dansk";
            bool plainIt = guideUiLang == "Italiano";
            bool plainFr = guideUiLang == "Français";
            bool plainEs = guideUiLang == "Español";
            bool plainDe = guideUiLang == "Deutsch";
            bool isJapanese = IsJapaneseUiLanguage();

            if (f.guideTranslations != null)
            {
                // The fault language must be non-empty and its entry must hold non-whitespace
                // text; a blank entry counts as missing and the search moves on.
                if (!string.IsNullOrEmpty(faultLang) && f.guideTranslations.TryGetValue(faultLang, out translated) && !string.IsNullOrWhiteSpace(translated))
                    return CleanFaultGuideText(translated);

                // Only applies to a non-Japanese UI. As with the language-specific entry, a
                // whitespace-only value is skipped.
                if (!isJapanese && f.guideTranslations.TryGetValue("ing", out translated) && !string.IsNullOrWhiteSpace(translated))
                    return CleanFaultGuideText(translated);
            }

            // Same Japanese rule as the "ing" fallback. For example, a Japanese UI with only
            // f.guide set ignores that guide and reaches the keyword classification.
            if (!isJapanese && !string.IsNullOrWhiteSpace(f.guide)) return CleanFaultGuideText(f.guide);

            // Builds the text that the keywords are matched against. Only the first non-null of
            // code, id and address is used. For example, a fault with name "Fuel pump relay", a
            // null description and code 1234 becomes Normalize("Fuel pump relay  1234").
            // Convert.ToString lets code, id or address be any object.
            string faultText = Normalize(
                (f.name ?? string.Empty) + " " +
                (f.description ?? string.Empty) + " " +
                Convert.ToString(f.code ?? f.id ?? f.address ?? string.Empty)
            );

            // Without this check an empty fault would fall through and receive the general hint.
            // Returning empty lets the caller tell that no guide applies.
            if (string.IsNullOrWhiteSpace(faultText)) return string.Empty;

            // String.Contains is an ordinal, case-sensitive substring test, so each keyword is
            // matched against Normalize's output exactly as spelled. A keyword also matches inside
            // longer words, for example "can" inside "scan". The categories are tested top to
            // bottom and the first match wins, so communication takes precedence over every later
            // category.
            if (faultText.Contains("commun") || faultText.Contains("can") || faultText.Contains("serial") || faultText.Contains("line"))
            {
                if (isJapanese) return "通信故障: ECUが正しく応答していません。正しいECUが選択され、イグニッションがONであることを確認し、ECU電源/アース、コネクタピン、診断/CAN/K-line配線を点検してください。";
                if (plainDa) return "Kommunikationsfejl: ECU'en svarer ikke korrekt. Kontroller at korrekt ECU er valgt, at tænding er ON, samt ECU strøm/stel, stikben og diagnose/CAN/K-line ledninger.";
                if (plainIt) return "Errore di comunicazione: la centralina non risponde correttamente. Verificare ECU selezionata, quadro ON, alimentazioni/masse, connettori e linee diagnosi/CAN/K-line.";
                if (plainFr) return "Défaut de communication : le calculateur ne répond pas correctement. Vérifiez le bon calculateur, contact ON, alimentations/masses, broches et lignes diagnostic/CAN/K-line.";
                if (plainEs) return "Fallo de comunicación: la ECU no responde correctamente. Compruebe ECU correcta, contacto ON, alimentación/masa, pines y líneas de diagnóstico/CAN/K-line.";
                if (plainDe) return "Kommunikationsfehler: Das Steuergerät antwortet nicht korrekt. Richtiges ECU, Zündung EIN, Versorgung/Masse, Steckerpins und Diagnose/CAN/K-Line prüfen.";
                return "Communication fault: the ECU is not replying correctly. Check that the correct ECU is selected, ignition is ON, then check ECU power/ground, connector pins, and diagnostic/CAN/K-line wiring.";
            }

            // Reached only when no communication keyword matched. Text mentioning both "serial"
            // and "voltage" therefore gets the communication hint.
            if (faultText.Contains("voltage") || faultText.Contains("battery") || faultText.Contains("supply"))
            {
                if (isJapanese) return "電圧/電源系統の故障: バッテリーまたはECU電源が低い、不安定、またはありません。安定化電源を使用し、ヒューズ、リレー、アース、ECU電源ピンを点検してください。";
                if (plainDa) return "Spændings-/forsyningsfejl: Batteri eller ECU forsyning er for lav, ustabil eller mangler. Brug stabil strømforsyning, kontroller sikringer, relæer, stel og ECU forsyningsben.";
                if (plainIt) return "Errore tensione/alimentazione: batteria o alimentazione ECU bassa, instabile o assente. Usare alimentazione stabile e controllare fusibili, relè, masse e pin alimentazione ECU.";
                if (plainFr) return "Défaut tension/alimentation : batterie ou alimentation ECU faible, instable ou absente. Utilisez une alimentation stable et vérifiez fusibles, relais, masses et broches d'alimentation.";
                if (plainEs) return "Fallo de tensión/alimentación: batería o alimentación de ECU baja, inestable o ausente. Use fuente estable y revise fusibles, relés, masas y pines de alimentación.";
                if (plainDe) return "Spannungs-/Versorgungsfehler: Batterie oder ECU-Versorgung ist niedrig, instabil oder fehlt. Stützladegerät verwenden, Sicherungen, Relais, Masse und Versorgungs-Pins prüfen.";
                return "Voltage/supply fault: battery or ECU supply is low, unstable, or missing. Use stable support power, then check fuses, relays, grounds, and ECU supply pins.";
            }

            // This category is tested before sensors. Text such as "temperature sensor short"
            // matches "short" here and gets the circuit hint, not the sensor hint.
            if (faultText.Contains("short") || faultText.Contains("open") || faultText.Contains("no contact") || faultText.Contains("circuit") || faultText.Contains("interruption"))
            {
                if (isJapanese) return "回路故障: 通常は配線断線、接触不良、または短絡です。コネクタ嵌合、配線導通、ヒューズ/リレー電源、アース/プラス、故障文に記載された部品を点検してください。";
                if (plainDa) return "Kredsløbsfejl: Der er typisk afbrudt ledning, dårlig kontakt eller kortslutning. Kontroller stik, ledningsnet, sikring/relæforsyning, stel/plus og komponenten nævnt i fejlen.";
                if (plainIt) return "Guasto circuito: di solito filo interrotto, contatto scarso o corto circuito. Controllare connettore, cablaggio, fusibile/relè, massa/positivo e componente indicato.";
                if (plainFr) return "Défaut de circuit : souvent fil coupé, mauvais contact ou court-circuit. Vérifiez connecteur, faisceau, alimentation fusible/relais, masse/plus et le composant indiqué.";
                if (plainEs) return "Fallo de circuito: normalmente cable cortado, mal contacto o cortocircuito. Compruebe conector, cableado, fusible/relé, masa/positivo y el componente indicado.";
                if (plainDe) return "Stromkreisfehler: meist Unterbrechung, Kontaktproblem oder Kurzschluss. Stecker, Kabelbaum, Sicherung/Relais, Masse/Plus und das genannte Bauteil prüfen.";
                return "Circuit fault: usually an open wire, bad contact, or short circuit. Check connector fitment, wiring continuity, fuse/relay supply, ground/positive, and the component named in the fault.";
            }

            // Covers values the ECU reads. "rev" is a bare substring and also matches any longer
            // word that contains it.
            if (faultText.Contains("sensor") || faultText.Contains("potentiometer") || faultText.Contains("temperature") || faultText.Contains("pressure") || faultText.Contains("level") || faultText.Contains("speed") || faultText.Contains("rpm") || faultText.Contains("rev"))
            {
                if (isJapanese) return "センサー/値の故障: ECUが実車状態と一致しない値を検出しています。ライブデータを実車状態と比較し、基準電圧、アース、コネクタ、配線、センサーを点検してください。";
                if (plainDa) return "Sensor-/værdi-fejl: ECU'en ser en værdi som ikke passer. Sammenlign livedata med bilens faktiske tilstand, kontroller reference, stel, stik, ledning og sensoren.";
                if (plainIt) return "Errore sensore/valore: la ECU vede un valore non coerente. Confrontare i dati live con lo stato reale, poi controllare riferimento, massa, connettore, cablaggio e sensore.";
                if (plainFr) return "Défaut capteur/valeur : l'ECU voit une valeur incohérente. Comparez les données live avec l'état réel, puis vérifiez référence, masse, connecteur, câblage et capteur.";
                if (plainEs) return "Fallo de sensor/valor: la ECU ve un valor incoherente. Compare datos en vivo con el estado real y revise referencia, masa, conector, cableado y sensor.";
                if (plainDe) return "Sensor-/Wertfehler: Das ECU sieht einen unplausiblen Wert. Live-Daten mit Fahrzeugzustand vergleichen, Referenz, Masse, Stecker, Kabel und Sensor prüfen.";
                return "Sensor/value fault: the ECU sees a value that does not match the vehicle condition. Compare live data with the real condition, then check reference voltage, ground, connector, wiring, and the sensor.";
            }

            // Covers outputs the ECU drives. With the fault name "Fuel pump relay", none of the
            // earlier keywords occur, so "relay" selects this hint.
            if (faultText.Contains("relay") || faultText.Contains("pump") || faultText.Contains("valve") || faultText.Contains("solenoid") || faultText.Contains("motor") || faultText.Contains("actuator") || faultText.Contains("injector") || faultText.Contains("lamp"))
            {
                if (isJapanese) return "出力/アクチュエータ故障: ECUが選択した出力を正しく制御または検出できません。該当するアクチュエータテストを実行し、応答を確認してから、ヒューズ/リレー、電源、アース、配線、負荷部品を点検してください。";
                if (plainDa) return "Udgangs-/aktuatorfejl: ECU'en kan ikke styre eller se den valgte udgang korrekt. Kør matchende aktuatortest, lyt/mål respons, og kontroller sikring, relæ, strøm, stel, ledning og komponent.";
                if (plainIt) return "Errore uscita/attuatore: la ECU non comanda o non rileva correttamente l'uscita. Eseguire il test attuatore, ascoltare/misurare risposta e controllare fusibile, relè, alimentazione, massa, cablaggio e componente.";
                if (plainFr) return "Défaut sortie/actionneur : l'ECU ne commande ou ne voit pas correctement la sortie. Lancez le test actionneur, écoutez/mesurez la réaction, puis vérifiez fusible, relais, alimentation, masse, câblage et composant.";
                if (plainEs) return "Fallo de salida/actuador: la ECU no controla o no detecta bien la salida. Ejecute el test de actuador, escuche/mida respuesta y revise fusible, relé, alimentación, masa, cableado y componente.";
                if (plainDe) return "Ausgangs-/Aktorfehler: Das ECU steuert oder erkennt den Ausgang nicht korrekt. Passenden Aktortest ausführen, Reaktion hören/messen, Sicherung, Relais, Versorgung, Masse, Leitung und Bauteil prüfen.";
                return "Output/actuator fault: the ECU cannot control or see the selected output correctly. Run the matching actuator test, listen/measure for response, then check fuse/relay, supply, ground, wiring, and the component load.";
            }

            // The last keyword category. Coding and adaptation wording appearing together with any
            // earlier keyword is handled by that earlier category instead.
            if (faultText.Contains("configuration") || faultText.Contains("coding") || faultText.Contains("calibration") || faultText.Contains("learning"))
            {
                if (isJapanese) return "設定/適応故障: 車両装備とコーディングを確認し、正しいモデル/ECUを使用してください。ガイド機能は安定したバッテリー電圧でのみ実行してください。";
                if (plainDa) return "Konfiguration/tilpasning: Kontroller bilens udstyr og kodning, brug korrekt model/ECU, og udfør kun proceduren med stabil batterispænding.";
                if (plainIt) return "Configurazione/adattamento: verificare equipaggiamento e codifica veicolo, usare modello/ECU corretti ed eseguire la procedura solo con batteria stabile.";
                if (plainFr) return "Configuration/adaptation : vérifiez équipement et codage véhicule, utilisez le bon modèle/ECU, et exécutez la procédure uniquement avec tension batterie stable.";
                if (plainEs) return "Configuración/adaptación: compruebe equipamiento y codificación, use modelo/ECU correcto y ejecute la función solo con tensión estable.";
                if (plainDe) return "Konfiguration/Anpassung: Fahrzeugausstattung und Codierung prüfen, korrektes Modell/ECU verwenden und nur mit stabiler Batteriespannung ausführen.";
                return "Configuration/adaptation fault: verify vehicle equipment and coding, use the correct model/ECU, and run the guided function only with stable battery voltage.";
            }

            // The general hint is used when no keyword matched. Language selection follows the
            // same order as in each category: Japanese UI first, then the explicit UI languages.
            if (isJapanese) return "一般故障コード: ライブデータから開始し、故障が実車状態と一致するか確認してください。利用可能な関連テストを実行し、コネクタ、配線、電源/アース、故障文に記載された部品を点検してください。";
            if (plainDa) return "Generel fejlkode: Start med livedata, kontroller om fejlen passer til bilens faktiske tilstand, kør relevant test hvis muligt, og kontroller stik, ledninger, strøm/stel og komponenten i fejlteksten.";
            if (plainIt) return "Codice errore generale: iniziare dai dati live, verificare se il difetto corrisponde allo stato reale, eseguire il test relativo se possibile e controllare connettori, cablaggio, alimentazione/massa e componente indicato.";
            if (plainFr) return "Code défaut général : commencez par les données live, vérifiez si le défaut correspond à l'état réel, exécutez le test lié si possible, puis vérifiez connecteurs, câblage, alimentation/masse et composant indiqué.";
            if (plainEs) return "Código de avería general: empiece con datos en vivo, compruebe si coincide con el estado real, ejecute el test relacionado si existe y revise conectores, cableado, alimentación/masa y componente indicado.";
            if (plainDe) return "Allgemeiner Fehlercode: Mit Live-Daten beginnen, prüfen ob der Fehler zum Zustand passt, passenden Test ausführen und Stecker, Kabel, Versorgung/Masse sowie genanntes Bauteil prüfen.";
            // Reached only when the UI is neither Japanese nor one of the listed languages. A
            // Japanese fault language then still produces a Japanese hint instead of the English
            // one.
            if (IsJapaneseLanguageName(faultLang)) return "一般故障コード: ライブデータから開始し、故障が実車状態と一致するか確認し、可能な場合は関連テストを実行し、その後コネクタ、配線、電源/アース、および故障文に記載された部品を確認してください。";
            // Final fallback with no condition, so every fault with non-empty classification text
            // leaves this method with some guide.
            return "General fault code: start with live data, check whether the fault matches the real vehicle condition, run the related test where available, then check connectors, wiring, power/ground, and the component named in the fault.";
        }
    }
}
