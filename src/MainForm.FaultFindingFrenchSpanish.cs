/*
 * Rewrites the English text of the Fault Finding window into French or Spanish by running a fixed
 * list of regular-expression replacements over one string. Each of the two static methods copies
 * its input into a local. A small delegate then applies one case-insensitive Regex.Replace per
 * entry and stores the result back in that local, so every entry sees the output of all entries
 * before it. Because of that chaining the order of entries matters: whole sentences and longer
 * labels run before shorter phrases they contain, and upper-case headings run last with case
 * sensitivity switched back on. Neither method reads or writes any field of the form; each works
 * only on its argument and its own locals.
 */
using System;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns the French form of a block of Fault Finding text. Patterns match anywhere in the
        /// string, so a sentence inside a longer block is still replaced and the surrounding text
        /// is kept; text with no matching entry comes back unchanged.
        /// </summary>
        private static string TranslateFaultFindingBlockFr(string text)
        {
            // Null, empty or all-whitespace input goes back as given, so a null argument yields
            // null instead of reaching Regex.Replace, which throws on a null input.
            if (string.IsNullOrWhiteSpace(text)) return text;
            // The delegate below captures value; each rx call reads it and overwrites it, and that
            // is what chains the replacements in the order they are listed.
            var value = text;
            Action<string, string> rx = delegate(string pattern, string replacement)
            {
                // IgnoreCase applies to every entry, so "fault finding opened for" matches as well
                // as the title-case form. The first argument is a regular expression, which is why
                // literal periods and plus signs are written with a backslash.
                value = Regex.Replace(value, pattern, replacement, RegexOptions.IgnoreCase);
            };

            // The sentence naming ALL OBD2 ECUs runs before the shorter "catalogue opened"
            // sentence. The shorter pattern only matches "opened" followed directly by a period, so
            // it cannot match inside the longer sentence.
            rx("Fault Finding catalogue opened for ALL OBD2 ECUs in selected model\\. Select a fault row to open the guided test\\.", "Catalogue Recherche de panne ouvert pour TOUS les ECU OBD2 du modÃ¨le sÃ©lectionnÃ©. SÃ©lectionnez une ligne de dÃ©faut pour ouvrir le test guidÃ©.");
            rx("Fault Finding catalogue opened\\. Select a fault row to open the guided test\\.", "Catalogue Recherche de panne ouvert. SÃ©lectionnez une ligne de dÃ©faut pour ouvrir le test guidÃ©.");
            rx("Fault Finding live parameters loaded for this step\\. Use Show on the matching value\\.", "ParamÃ¨tres live de Recherche de panne chargÃ©s pour cette Ã©tape. Utilisez Afficher sur la valeur correspondante.");
            // Apart from escaped periods these patterns are plain text; the slash in
            // Actions/Cycles has no special meaning in .NET regular expressions and needs no
            // escape.
            rx("Fault Finding imported matching Actions/Cycles\\. Use Run inside the Fault Finding window\\.", "Recherche de panne a importÃ© les actions/cycles correspondants. Utilisez ExÃ©cuter dans la fenÃªtre Recherche de panne.");
            // Only this prefix is replaced; whatever follows it in the block stays as given.
            rx("Fault Finding opened for", "Recherche de panne ouverte pour");
            // The longer checklist sentence must run before the shorter one. Otherwise "Follow the
            // checklist" would be translated alone and leave "and confirm OK / Not OK" in English.
            rx("Follow the checklist and confirm OK / Not OK", "Suivez la checklist et confirmez OK / Pas OK");
            rx("Follow the checklist", "Suivez la checklist");
            // The escaped periods make this match only the full two-sentence notice; an unescaped
            // period would accept any character in that position.
            rx("No exact SDx ECU reference loaded yet\\. Use the connection and checklist above, then verify exact connector/pin data in official workshop documentation\\.", "Aucune rÃ©fÃ©rence ECU SDx exacte chargÃ©e pour le moment. Utilisez la connexion et la checklist ci-dessus, puis vÃ©rifiez les donnÃ©es exactes de connecteur/broches dans la documentation d'atelier officielle.");
            rx("Verify battery/support voltage before diagnosis\\.", "VÃ©rifiez la tension batterie/de soutien avant le diagnostic.");
            rx("Use a stable power supply for any diagnostic work, coding, actuator testing, or clearing\\.", "Utilisez une alimentation stable pour tout diagnostic, codage, test d'actionneur ou effacement.");
            rx("Verify ECU permanent supply, ignition supply and ground path", "VÃ©rifiez l'alimentation permanente de l'ECU, l'alimentation contact et la liaison de masse");
            rx("Compare live supply/voltage values when the ECU exposes them", "Comparez les valeurs live d'alimentation/tension lorsque l'ECU les expose");
            rx("Open live parameters and compare the related sensor/value/status with the real vehicle condition", "Ouvrez les paramÃ¨tres live et comparez le capteur/la valeur/l'Ã©tat associÃ©s avec l'Ã©tat rÃ©el du vÃ©hicule");
            rx("Import the matching actuator/cycle into this Fault Finding window", "Importez l'actionneur/cycle correspondant dans cette fenÃªtre Recherche de panne");
            rx("Run it here with the normal SDx safety confirmation, without changing the main page", "ExÃ©cutez-le ici avec la confirmation de sÃ©curitÃ© SDx normale, sans changer la page principale");
            rx("After the cause is repaired, clear the fault result and read the ECU memory again to confirm the fault does not return", "AprÃ¨s rÃ©paration de la cause, effacez le rÃ©sultat et relisez la mÃ©moire ECU pour confirmer que le dÃ©faut ne revient pas");
            rx("Check ECU connector lock, water ingress, corrosion, pushed-back terminals, pin tension, broken wire near connector, and repair history", "VÃ©rifiez le verrouillage du connecteur ECU, l'entrÃ©e d'eau, la corrosion, les bornes repoussÃ©es, la tenue des broches, le fil cassÃ© prÃ¨s du connecteur et l'historique des rÃ©parations");
            rx("Check the exact component mentioned in the fault text, then trace signal wire, supply wire and ground wire between component and ECU", "VÃ©rifiez le composant mentionnÃ© dans le texte du dÃ©faut, puis suivez le fil signal, le fil d'alimentation et le fil de masse entre le composant et l'ECU");
            // The plus is escaped because a bare + is a quantifier: " +/ground" would then mean
            // one or more spaces followed directly by /ground, and the literal text "to +/ground"
            // would not match.
            rx("For CAN/K-line faults, check diagnostic/CAN line continuity and short to \\+/ground before replacing modules", "Pour les dÃ©fauts CAN/K-line, vÃ©rifiez la continuitÃ© de la ligne diagnostic/CAN et les courts-circuits au +/masse avant de remplacer des modules");
            rx("Use the matching wiring reference below when available for connector and pin checks", "Utilisez la rÃ©fÃ©rence de cÃƒÂ¢blage correspondante ci-dessous, si disponible, pour les contrÃƒÂ´les de connecteur et de broches");
            rx("No exact involved live parameter matched this specific fault/check step", "Aucun paramÃ¨tre live associÃ© ne correspond exactement ÃƒÂ\u00A0 cette Ã©tape de dÃ©faut/contrÃƒÂ´le");
            rx("Involved Live Parameters for this fault", "ParamÃ¨tres live associÃ©s ÃƒÂ\u00A0 ce dÃ©faut");
            rx("Imported Actions / Cycles for this fault", "Actions / cycles importÃ©s pour ce dÃ©faut");
            rx("Select step 5 or click Import Actions to load matching actuators/cycles here", "SÃ©lectionnez l'Ã©tape 5 ou cliquez sur Importer actions pour charger ici les actionneurs/cycles correspondants");
            rx("Connect ECU first before importing actions/cycles\\.", "Connectez d'abord l'ECU avant d'importer des actions/cycles.");
            rx("No matching actuator/cycle command for this fault\\. ECU menu/reference pages are filtered out\\.", "Aucune commande actionneur/cycle correspondante pour ce dÃ©faut. Les pages menu/rÃ©fÃ©rence ECU sont exclues.");
            // This sentence, like the checklist sentence above and the Choose Not OK sentence
            // below, contains Not OK and so has to run before the bare Not OK entry near the end;
            // once that entry had rewritten it, this English pattern would no longer find its
            // text.
            rx("Guided data-card question\\. Choose OK when the answer/condition matches, or Not OK when it does not:", "Question guidÃ©e de la fiche de donnÃ©es. Choisissez OK si la rÃ©ponse/condition correspond, sinon Pas OK :");
            rx("Stop here: this answer identifies the likely cause", "ArrÃªtez ici : cette rÃ©ponse identifie la cause probable");
            rx("Repair/verify this item, then clear and re-read ECU memory", "RÃ©parez/vÃ©rifiez ce point, puis effacez et relisez la mÃ©moire ECU");
            rx("Continue to the next guided check", "Continuez avec le contrÃƒÂ´le guidÃ© suivant");
            rx("Confirm OK when this check is correct\\.", "Confirmez OK lorsque ce contrÃƒÂ´le est correct.");
            rx("Choose Not OK when this step finds the likely cause\\.", "Choisissez Pas OK lorsque cette Ã©tape trouve la cause probable.");
            rx("Connector/pins: use the selected model wiring/manual for exact connector number, terminal number and wire colour", "Connecteur/broches : utilisez le schÃ©ma/manuel du modÃ¨le sÃ©lectionnÃ© pour le numÃ©ro de connecteur, le numÃ©ro de borne et la couleur de fil exacts");
            rx("Do not replace parts before supply, ground, connector condition, live value and actuator/cycle checks are confirmed", "Ne remplacez pas de piÃ¨ces avant d'avoir confirmÃ© alimentation, masse, Ã©tat du connecteur, valeurs live et contrÃƒÂ´les actionneur/cycle");
            // A sentence prefix: only these words are replaced, and the item named after "for"
            // stays as given.
            rx("Inspect the connector and wiring for", "Inspectez le connecteur et le cÃƒÂ¢blage pour");
            // Short checklist titles come after the long sentences. They have no word boundaries,
            // so "Check battery voltage now" would have its first three words replaced and keep
            // "now" in English.
            rx("Check battery voltage", "VÃ©rifier la tension batterie");
            rx("Check ECU supply and ground", "VÃ©rifier alimentation et masse ECU");
            rx("Check connector / pins / wiring", "VÃ©rifier connecteur / broches / cÃƒÂ¢blage");
            rx("Check matching live parameter", "VÃ©rifier le paramÃ¨tre live associÃ©");
            rx("Run matching actuator test if available", "ExÃ©cuter le test actionneur associÃ© si disponible");
            rx("Clear fault and re-read ECU memory", "Effacer le dÃ©faut et relire la mÃ©moire ECU");
            // Both spellings, re-read and reread, map to the same French title.
            rx("Clear fault and reread ECU memory", "Effacer le dÃ©faut et relire la mÃ©moire ECU");
            // From here on the labels are wrapped in \b, so they match only as whole words;
            // "Selected ECUs" does not match the Selected ECU entry, for example, because no word
            // boundary follows the U.
            rx("\\bModel plug type\\b", "Type de prise du modÃ¨le");
            rx("\\bECU diagnostic pin\\b", "Broche diagnostic ECU");
            rx("\\bSupported under / also named\\b", "Pris en charge sous / aussi nommÃ©");
            // With IgnoreCase this lower-case label also matches "Fault catalogue present" at the
            // start of a line.
            rx("\\bfault catalogue present\\b", "catalogue de dÃ©fauts prÃ©sent");
            rx("\\bGeneral fault code\\b", "Code dÃ©faut gÃ©nÃ©ral");
            rx("\\bSelected ECU\\b", "ECU sÃ©lectionnÃ©");
            rx("\\bSupported SDx model overview\\b", "AperÃ§u des modÃ¨les SDx pris en charge");
            rx("\\bSupported as\\b", "Pris en charge comme");
            rx("\\bModel note\\b", "Note modÃ¨le");
            rx("\\bCurrent result\\b", "RÃ©sultat actuel");
            // The full result label must be replaced before the bare "Not OK" below.
            // Otherwise it would become "Pas OK - likely cause found" and no longer match.
            rx("\\bNot OK - likely cause found\\b", "Pas OK - cause probable trouvÃ©e");
            // Runs after every sentence that contains Not OK, so it only catches the label where
            // it stands on its own.
            rx("\\bNot OK\\b", "Pas OK");
            // Matches Error as a whole word in any case, so ERROR and error both become the one
            // French word, while "Errors" is left as it is.
            rx("\\bError\\b", "Erreur");
            // The headings below use (?-i) so only the exact upper-case form matches. Without it,
            // "STEP" below would also rewrite "step" inside sentences that have no entry of
            // their own, such as "Select step 5" text that reaches this point.
            rx("(?-i)\\bCHECK THIS STEP\\b", "VÃƒâ€°RIFIEZ CETTE Ãƒâ€°TAPE");
            rx("(?-i)\\bANSWER CHOICES\\b", "CHOIX DE RÃƒâ€°PONSE");
            rx("(?-i)\\bFAULT REFERENCE\\b", "RÃƒâ€°FÃƒâ€°RENCE DÃƒâ€°FAUT");
            rx("(?-i)\\bFAULT GUIDE\\b", "GUIDE DÃƒâ€°FAUT");
            // The "ECU / " prefix is part of the match and is written back in the replacement, so
            // only the heading words change.
            rx("(?-i)ECU / WORKSHOP GUIDE", "ECU / GUIDE ATELIER");
            rx("(?-i)\\bCONNECTION\\b", "CONNEXION");
            // Case-sensitive, so only the heading RESULT changes; the label Current result was
            // replaced earlier, and lower-case result elsewhere in the block is left alone.
            rx("(?-i)\\bRESULT\\b", "RÃƒâ€°SULTAT");
            rx("(?-i)\\bSTEP\\b", "Ãƒâ€°TAPE");
            rx("(?-i)\\bSHOW LIVE\\b", "AFFICHER LIVE");
            rx("(?-i)\\bMANUAL CHECK\\b", "CONTRÃƒâ€\u009DLE MANUEL");
            rx("(?-i)\\bIMPORT ACTIONS\\b", "IMPORTER ACTIONS");
            // The escaped plus matches the literal + between CLEAR and RE-READ in the heading.
            rx("(?-i)CLEAR \\+ RE-READ", "EFFACER + RELIRE");
            // Each entry has been applied once, in the listed order, so the output of a later
            // entry is never scanned again by an earlier one.
            return value;
        }

        /// <summary>
        /// Spanish counterpart of the French method: the same guard, the same delegate and the same
        /// English patterns in the same order, so the longer-before-shorter rules noted there hold
        /// here too; only the replacement text differs.
        /// </summary>
        private static string TranslateFaultFindingBlockEs(string text)
        {
            // Same early return as the French method for null, empty or whitespace-only input.
            if (string.IsNullOrWhiteSpace(text)) return text;
            var value = text;
            Action<string, string> rx = delegate(string pattern, string replacement)
            {
                // Each call replaces every match of the pattern in value and stores the result
                // back, chaining this entry onto all the earlier ones.
                value = Regex.Replace(value, pattern, replacement, RegexOptions.IgnoreCase);
            };

            rx("Fault Finding catalogue opened for ALL OBD2 ECUs in selected model\\. Select a fault row to open the guided test\\.", "CatÃƒÂ¡logo de LocalizaciÃƒÂ³n de averÃƒÂ\u00ADas abierto para TODAS las ECU OBD2 del modelo seleccionado. Seleccione una fila de averÃƒÂ\u00ADa para abrir la prueba guiada.");
            rx("Fault Finding catalogue opened\\. Select a fault row to open the guided test\\.", "CatÃƒÂ¡logo de LocalizaciÃƒÂ³n de averÃƒÂ\u00ADas abierto. Seleccione una fila de averÃƒÂ\u00ADa para abrir la prueba guiada.");
            rx("Fault Finding live parameters loaded for this step\\. Use Show on the matching value\\.", "ParÃƒÂ¡metros en vivo de LocalizaciÃƒÂ³n de averÃƒÂ\u00ADas cargados para este paso. Use Mostrar en el valor correspondiente.");
            rx("Fault Finding imported matching Actions/Cycles\\. Use Run inside the Fault Finding window\\.", "LocalizaciÃƒÂ³n de averÃƒÂ\u00ADas importÃƒÂ³ acciones/ciclos correspondientes. Use Ejecutar dentro de la ventana de LocalizaciÃƒÂ³n de averÃƒÂ\u00ADas.");
            rx("Fault Finding opened for", "LocalizaciÃƒÂ³n de averÃƒÂ\u00ADas abierta para");
            // This sentence also contains Not OK, so besides preceding the shorter checklist entry
            // on the next line it must stay ahead of the bare Not OK entry further down.
            rx("Follow the checklist and confirm OK / Not OK", "Siga la lista de comprobaciÃƒÂ³n y confirme OK / No OK");
            rx("Follow the checklist", "Siga la lista de comprobaciÃƒÂ³n");
            rx("No exact SDx ECU reference loaded yet\\. Use the connection and checklist above, then verify exact connector/pin data in official workshop documentation\\.", "AÃƒÂºn no hay una referencia ECU SDx exacta cargada. Use la conexiÃƒÂ³n y la lista de comprobaciÃƒÂ³n de arriba y verifique los datos exactos de conector/pines en la documentaciÃƒÂ³n oficial de taller.");
            rx("Verify battery/support voltage before diagnosis\\.", "Compruebe la tensiÃƒÂ³n de baterÃƒÂ\u00ADa/soporte antes del diagnÃƒÂ³stico.");
            rx("Use a stable power supply for any diagnostic work, coding, actuator testing, or clearing\\.", "Use una fuente de alimentaciÃƒÂ³n estable para diagnÃƒÂ³stico, codificaciÃƒÂ³n, pruebas de actuadores o borrado.");
            rx("Verify ECU permanent supply, ignition supply and ground path", "Compruebe la alimentaciÃƒÂ³n permanente de la ECU, la alimentaciÃƒÂ³n de contacto y la conexiÃƒÂ³n de masa");
            rx("Compare live supply/voltage values when the ECU exposes them", "Compare los valores en vivo de alimentaciÃƒÂ³n/tensiÃƒÂ³n cuando la ECU los muestre");
            rx("Open live parameters and compare the related sensor/value/status with the real vehicle condition", "Abra los parÃƒÂ¡metros en vivo y compare el sensor/valor/estado relacionados con el estado real del vehÃƒÂ\u00ADculo");
            rx("Import the matching actuator/cycle into this Fault Finding window", "Importe el actuador/ciclo correspondiente en esta ventana de LocalizaciÃƒÂ³n de averÃƒÂ\u00ADas");
            rx("Run it here with the normal SDx safety confirmation, without changing the main page", "EjecÃƒÂºtelo aquÃƒÂ\u00AD con la confirmaciÃƒÂ³n de seguridad SDx normal, sin cambiar la pÃƒÂ¡gina principal");
            rx("After the cause is repaired, clear the fault result and read the ECU memory again to confirm the fault does not return", "Tras reparar la causa, borre el resultado y vuelva a leer la memoria de la ECU para confirmar que la averÃƒÂ\u00ADa no regresa");
            rx("Check ECU connector lock, water ingress, corrosion, pushed-back terminals, pin tension, broken wire near connector, and repair history", "Compruebe el bloqueo del conector de la ECU, entrada de agua, corrosiÃƒÂ³n, terminales retraÃƒÂ\u00ADdos, tensiÃƒÂ³n de los pines, cable roto cerca del conector e historial de reparaciones");
            rx("Check the exact component mentioned in the fault text, then trace signal wire, supply wire and ground wire between component and ECU", "Compruebe el componente indicado en el texto de la averÃƒÂ\u00ADa y siga el cable de seÃ±al, alimentaciÃƒÂ³n y masa entre el componente y la ECU");
            // The escaped plus keeps the sign literal. Regex.Replace also reads the replacement
            // strings, where only $ is special; none of the replacements contain one, so they are
            // inserted exactly as written.
            rx("For CAN/K-line faults, check diagnostic/CAN line continuity and short to \\+/ground before replacing modules", "Para averÃƒÂ\u00ADas CAN/K-line, compruebe la continuidad de la lÃƒÂ\u00ADnea de diagnÃƒÂ³stico/CAN y cortocircuitos a positivo/masa antes de sustituir mÃƒÂ³dulos");
            rx("Use the matching wiring reference below when available for connector and pin checks", "Use la referencia de cableado correspondiente de abajo, si estÃƒÂ¡ disponible, para las comprobaciones de conector y pines");
            rx("No exact involved live parameter matched this specific fault/check step", "NingÃƒÂºn parÃƒÂ¡metro en vivo relacionado coincide exactamente con este paso de averÃƒÂ\u00ADa/comprobaciÃƒÂ³n");
            rx("Involved Live Parameters for this fault", "ParÃƒÂ¡metros en vivo relacionados con esta averÃƒÂ\u00ADa");
            rx("Imported Actions / Cycles for this fault", "Acciones / ciclos importados para esta averÃƒÂ\u00ADa");
            rx("Select step 5 or click Import Actions to load matching actuators/cycles here", "Seleccione el paso 5 o haga clic en Importar acciones para cargar aquÃƒÂ\u00AD los actuadores/ciclos correspondientes");
            rx("Connect ECU first before importing actions/cycles\\.", "Conecte primero la ECU antes de importar acciones/ciclos.");
            rx("No matching actuator/cycle command for this fault\\. ECU menu/reference pages are filtered out\\.", "NingÃƒÂºn comando de actuador/ciclo correspondiente para esta averÃƒÂ\u00ADa. Las pÃƒÂ¡ginas de menÃƒÂº/referencia de la ECU estÃƒÂ¡n excluidas.");
            // This and the Choose Not OK sentence below must run before the bare Not OK entry, for
            // the same reason as in the French method.
            rx("Guided data-card question\\. Choose OK when the answer/condition matches, or Not OK when it does not:", "Pregunta guiada de la ficha de datos. Elija OK cuando la respuesta/condiciÃƒÂ³n coincida, o No OK cuando no:");
            rx("Stop here: this answer identifies the likely cause", "DetÃ©ngase aquÃƒÂ\u00AD: esta respuesta identifica la causa probable");
            rx("Repair/verify this item, then clear and re-read ECU memory", "Repare/verifique este punto y, despuÃ©s, borre y vuelva a leer la memoria de la ECU");
            rx("Continue to the next guided check", "ContinÃƒÂºe con la siguiente comprobaciÃƒÂ³n guiada");
            rx("Confirm OK when this check is correct\\.", "Confirme OK cuando esta comprobaciÃƒÂ³n sea correcta.");
            rx("Choose Not OK when this step finds the likely cause\\.", "Elija No OK cuando este paso encuentre la causa probable.");
            rx("Connector/pins: use the selected model wiring/manual for exact connector number, terminal number and wire colour", "Conector/pines: use el esquema/manual del modelo seleccionado para el nÃƒÂºmero exacto de conector, terminal y color de cable");
            rx("Do not replace parts before supply, ground, connector condition, live value and actuator/cycle checks are confirmed", "No sustituya piezas antes de confirmar alimentaciÃƒÂ³n, masa, estado del conector, valores en vivo y comprobaciones de actuador/ciclo");
            // Prefix only; the item named after "for" stays in the block as given.
            rx("Inspect the connector and wiring for", "Inspeccione el conector y el cableado para");
            rx("Check battery voltage", "Comprobar tensiÃƒÂ³n de baterÃƒÂ\u00ADa");
            rx("Check ECU supply and ground", "Comprobar alimentaciÃƒÂ³n y masa de la ECU");
            rx("Check connector / pins / wiring", "Comprobar conector / pines / cableado");
            rx("Check matching live parameter", "Comprobar parÃƒÂ¡metro en vivo relacionado");
            rx("Run matching actuator test if available", "Ejecutar el test de actuador relacionado si estÃƒÂ¡ disponible");
            rx("Clear fault and re-read ECU memory", "Borrar averÃƒÂ\u00ADa y releer memoria de la ECU");
            // Both spellings, re-read and reread, give the same Spanish title.
            rx("Clear fault and reread ECU memory", "Borrar averÃƒÂ\u00ADa y releer memoria de la ECU");
            rx("\\bModel plug type\\b", "Tipo de conector del modelo");
            rx("\\bECU diagnostic pin\\b", "Pin de diagnÃƒÂ³stico ECU");
            rx("\\bSupported under / also named\\b", "Compatible como / tambiÃ©n llamado");
            rx("\\bfault catalogue present\\b", "catÃƒÂ¡logo de averÃƒÂ\u00ADas presente");
            rx("\\bGeneral fault code\\b", "CÃƒÂ³digo de averÃƒÂ\u00ADa general");
            rx("\\bSelected ECU\\b", "ECU seleccionada");
            rx("\\bSupported SDx model overview\\b", "Resumen de modelos SDx compatibles");
            rx("\\bSupported as\\b", "Compatible como");
            rx("\\bModel note\\b", "Nota del modelo");
            rx("\\bCurrent result\\b", "Resultado actual");
            // Runs before the bare Not OK on the next line, which would otherwise leave "No OK -
            // likely cause found" for this pattern to miss.
            rx("\\bNot OK - likely cause found\\b", "No OK - causa probable encontrada");
            rx("\\bNot OK\\b", "No OK");
            // Error is the same word in Spanish, but with IgnoreCase this entry still rewrites a
            // whole-word ERROR or error to Error, so in effect it only normalises the word's case.
            rx("\\bError\\b", "Error");
            // The upper-case headings match case-sensitively through (?-i). Longer headings that
            // contain STEP come before the lone STEP.
            rx("(?-i)\\bCHECK THIS STEP\\b", "COMPRUEBE ESTE PASO");
            rx("(?-i)\\bANSWER CHOICES\\b", "OPCIONES DE RESPUESTA");
            rx("(?-i)\\bFAULT REFERENCE\\b", "REFERENCIA DE AVERÃƒÂ\u008DA");
            rx("(?-i)\\bFAULT GUIDE\\b", "GUÃƒÂ\u008DA DE AVERÃƒÂ\u008DA");
            rx("(?-i)ECU / WORKSHOP GUIDE", "ECU / GUÃƒÂ\u008DA DE TALLER");
            // Case-sensitive like the other headings, so only the upper-case heading is replaced
            // and lower-case connection elsewhere in the block stays as it is.
            rx("(?-i)\\bCONNECTION\\b", "CONEXIÃƒâ€œN");
            rx("(?-i)\\bRESULT\\b", "RESULTADO");
            // Comes after CHECK THIS STEP, and the \b on both sides keeps it from touching longer
            // words such as STEPS.
            rx("(?-i)\\bSTEP\\b", "PASO");
            rx("(?-i)\\bSHOW LIVE\\b", "VER EN VIVO");
            rx("(?-i)\\bMANUAL CHECK\\b", "COMPROBACIÃƒâ€œN MANUAL");
            rx("(?-i)\\bIMPORT ACTIONS\\b", "IMPORTAR ACCIONES");
            // Entries that never matched leave their English text untouched, so a block can come
            // back only partly translated.
            rx("(?-i)CLEAR \\+ RE-READ", "BORRAR + RELEER");
            return value;
        }
    }
}
