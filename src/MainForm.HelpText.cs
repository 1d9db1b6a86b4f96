/*
 * Supplies the localized text for the help and fault-reference part of the main form, and builds a
 * one-line catalogue description of a fault. Most text methods read the selected UI language once
 * per call and compare it against fixed language names in turn. Japanese is tested through
 * IsJapaneseLanguageName, and English is returned for any name not matched. TextOpenHelp and
 * TextHelpHeader instead return TextFaultFindingTitle. BuildFaultCatalogueDetails takes the first
 * non-blank source among a fault's reference details, its details, a section/ID/help composite and
 * its comment, labelling the composite with TextReferenceLabel and TextHelpLabel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns the message for a help file that cannot be found. The language checks are exact,
        /// case-sensitive equality, so a name differing only in case or spacing falls through to
        /// the English text. The French branch is the only one here that inserts
        /// BrandContext.ProductTitle into the message.
        /// </summary>
        string TextHelpFileMissing()
        {
            // The language is read on every call rather than cached, so a language change shows up
            // the next time the text is requested.
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "HjÃ¦lpefilen blev ikke fundet. KopiÃ©r hjÃ¦lpefilen/mappen til den viste sti for at Ã¥bne referencen direkte.";
            }
            if (language == "Italiano")
            {
                return "Il file guida non Ã¨ stato trovato. Copia il file/la cartella guida nel percorso mostrato per aprire direttamente il riferimento.";
            }
            if (language == "Français")
            {
                return "Le fichier d'aide utilisÃ© par " + BrandContext.ProductTitle + " est introuvable. Copiez le fichier/dossier d'aide dans le chemin affichÃ© pour ouvrir directement la rÃ©fÃ©rence.";
            }
            if (language == "Español")
            {
                return "No se encontrÃƒÂ³ el archivo de ayuda. Copie el archivo/carpeta de ayuda en la ruta mostrada para abrir la referencia directamente.";
            }
            if (language == "Deutsch")
            {
                return "Die Hilfedatei wurde nicht gefunden. Kopieren Sie die Hilfedatei/den Ordner in den angezeigten Pfad, um die Referenz direkt zu Ã¶ffnen.";
            }
            // Japanese is matched through a helper rather than a literal, so every name that
            // helper accepts shares this branch. Because it runs after the literal checks, a name
            // equal to one of them never reaches it.
            if (IsJapaneseLanguageName(language))
            {
                return "Ã¦Â\u00ADÂ£Ã§Â¢ÂºÃ£Â\u0081ÂªECUÃ£Æ’ËœÃ£Æ’Â«Ã£Æ’â€”Ã£Æ’â€¢Ã£â€šÂ¡Ã£â€šÂ¤Ã£Æ’Â«Ã£Â\u0081Å’Ã¨Â¦â€¹Ã£Â\u0081Â¤Ã£Â\u0081â€¹Ã£â€šÅ\u00A0Ã£Â\u0081Â¾Ã£Â\u0081â€ºÃ£â€šâ€œÃ£Â\u0081Â§Ã£Â\u0081â€”Ã£Â\u0081Å¸Ã£â‚¬â€šÃ¦Æ’Â³Ã¥Â®Å¡Ã£Æ’â€¢Ã£â€šÂ¡Ã£â€šÂ¤Ã£Æ’Â«/Ã£Æ’â€¢Ã£â€šÂ©Ã£Æ’Â«Ã£Æ’â‚¬Ã£â€šâ€™Ã¨Â¡Â¨Ã§Â¤ÂºÃ£Æ’â€˜Ã£â€šÂ¹Ã£Â\u0081Â«Ã£â€šÂ³Ã£Æ’â€\u009DÃ£Æ’Â¼Ã£Â\u0081â€”Ã£Â\u0081Â¦Ã£Â\u0081Â\u008FÃ£Â\u0081Â\u00A0Ã£Â\u0081â€¢Ã£Â\u0081â€žÃ£â‚¬â€š";
            }
            // English fallback for any language name not matched above.
            return "The exact ECU help file was not found. Copy the exact expected help file/folder to the shown path to open this reference directly.";
        }

        /// <summary>
        /// Question text offering to locate and import the missing help file. The English text also
        /// says that a generated overview will be used when one is available.
        /// </summary>
        string TextExactHelpMissingImportQuestion()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "Den prÃ¦cise e ECU hjÃ¦lpefil mangler. Vil du finde og importere den nu?";
            }
            if (language == "Italiano")
            {
                return "Il file guida ECU e esatto manca. Vuoi cercarlo e importarlo ora?";
            }
            if (language == "Français")
            {
                return "Le fichier d'aide ECU  exact est manquant. Voulez-vous le localiser et l'importer maintenant ?";
            }
            if (language == "Español")
            {
                return "Falta el archivo de ayuda ECU  exacto. Ã‚Â¿Desea buscarlo e importarlo ahora?";
            }
            if (language == "Deutsch")
            {
                return "Die exakte e ECU-Hilfedatei fehlt. MÃ¶chten Sie sie jetzt suchen und importieren?";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "Ã¦Â\u00ADÂ£Ã§Â¢ÂºÃ£Â\u0081ÂªECUÃ£Æ’ËœÃ£Æ’Â«Ã£Æ’â€”Ã£Æ’â€¢Ã£â€šÂ¡Ã£â€šÂ¤Ã£Æ’Â«Ã£Â\u0081Å’Ã£Â\u0081â€šÃ£â€šÅ\u00A0Ã£Â\u0081Â¾Ã£Â\u0081â€ºÃ£â€šâ€œÃ£â‚¬â€šÃ¥Ë†Â©Ã§â€\u009DÂ¨Ã¥Â\u008FÂ¯Ã¨Æ’Â½Ã£Â\u0081ÂªÃ¥Â\u00A0Â´Ã¥Â\u0090Ë†Ã£Â\u0081Â¯Ã§â€\u009DÅ¸Ã¦Ë†Â\u0090Ã¦Â¦â€šÃ¨Â¦Â\u0081Ã£â€šâ€™Ã¤Â½Â¿Ã§â€\u009DÂ¨Ã£Â\u0081â€”Ã£Â\u0081Â¾Ã£Â\u0081â„¢Ã£â‚¬â€šÃ§Â¶Å¡Ã¨Â¡Å’Ã£Â\u0081â€”Ã£Â\u0081Â¾Ã£Â\u0081â„¢Ã£Â\u0081â€¹Ã¯Â¼Å¸";
            }
            return "The exact ECU help file is missing. A generated overview will be used when available. Do you want to locate and import the help file instead?";
        }

        /// <summary>
        /// Label for the action that locates the help file. It follows the same language order and
        /// English fallback as the other text methods.
        /// </summary>
        string TextLocateHelpFile()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "Find  hjÃ¦lpefil";
            }
            if (language == "Italiano")
            {
                return "Trova file guida e";
            }
            if (language == "Français")
            {
                return "Localiser le fichier d'aide ";
            }
            if (language == "Español")
            {
                return "Buscar archivo de ayuda ";
            }
            if (language == "Deutsch")
            {
                return "Hilfedatei suchen";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "Ã£Æ’ËœÃ£Æ’Â«Ã£Æ’â€”Ã£Æ’â€¢Ã£â€šÂ¡Ã£â€šÂ¤Ã£Æ’Â«Ã£â€šâ€™Ã¦Å’â€¡Ã¥Â®Å¡";
            }
            return "Locate  help file";
        }

        /// <summary>
        /// Delegates to TextFaultFindingTitle, so this label always matches the fault-finding title
        /// and TextHelpHeader. To change it independently, this delegation must be replaced.
        /// </summary>
        string TextOpenHelp()
        {
            return TextFaultFindingTitle();
        }

        /// <summary>
        /// Short open verb, kept separate from TextOpenHelp, which returns the full fault-finding
        /// title instead.
        /// </summary>
        string TextOpenHelpShort()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "Ã…bn";
            }
            if (language == "Italiano")
            {
                return "Apri";
            }
            if (language == "Français")
            {
                return "Ouvrir";
            }
            if (language == "Español")
            {
                return "Abrir";
            }
            if (language == "Deutsch")
            {
                return "Ãƒâ€“ffnen";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "Ã©â€“â€¹Ã£Â\u0081Â\u008F";
            }
            return "Open";
        }

        /// <summary>
        /// Same delegation as TextOpenHelp, so the header and that label cannot differ unless one
        /// of them stops delegating.
        /// </summary>
        string TextHelpHeader()
        {
            return TextFaultFindingTitle();
        }

        /// <summary>
        /// Text telling the user to select a fault reference first.
        /// </summary>
        string TextSelectFaultHelpFirst()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "Klik fÃ¸rst pÃ¥ en fejlreference.";
            }
            if (language == "Italiano")
            {
                return "Seleziona prima un riferimento errore.";
            }
            if (language == "Français")
            {
                return "SÃ©lectionnez d'abord une rÃ©fÃ©rence de dÃ©faut.";
            }
            if (language == "Español")
            {
                return "Seleccione primero una referencia de averÃƒÂ\u00ADa.";
            }
            if (language == "Deutsch")
            {
                return "WÃ¤hlen Sie zuerst eine Fehlerreferenz.";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "Ã¥â€¦Ë†Ã£Â\u0081Â«Ã¦â€¢â€¦Ã©Å¡Å“Ã¥Â\u008Fâ€šÃ§â€¦Â§Ã£â€šâ€™Ã©Â\u0081Â¸Ã¦Å\u00A0Å¾Ã£Â\u0081â€”Ã£Â\u0081Â¦Ã£Â\u0081Â\u008FÃ£Â\u0081Â\u00A0Ã£Â\u0081â€¢Ã£Â\u0081â€žÃ£â‚¬â€š";
            }
            return "Select a fault reference first.";
        }

        /// <summary>
        /// Text stating that the selected fault carries no help reference.
        /// </summary>
        string TextNoHelpReference()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "Denne fejl har ingen  hjÃ¦lpreference.";
            }
            if (language == "Italiano")
            {
                return "Questo errore non ha un riferimento guida e.";
            }
            if (language == "Français")
            {
                return "Ce dÃ©faut n'a pas de rÃ©fÃ©rence d'aide e.";
            }
            if (language == "Español")
            {
                return "Esta averÃƒÂ\u00ADa no tiene referencia de ayuda .";
            }
            if (language == "Deutsch")
            {
                return "Dieser Fehler hat keine e Hilfereferenz.";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "Ã£Â\u0081â€œÃ£Â\u0081Â®Ã¦â€¢â€¦Ã©Å¡Å“Ã£Â\u0081Â«Ã£Â\u0081Â¯Ã£Æ’ËœÃ£Æ’Â«Ã£Æ’â€”Ã¥Â\u008Fâ€šÃ§â€¦Â§Ã£Â\u0081Å’Ã£Â\u0081â€šÃ£â€šÅ\u00A0Ã£Â\u0081Â¾Ã£Â\u0081â€ºÃ£â€šâ€œÃ£â‚¬â€š";
            }
            return "This fault has no  help reference.";
        }

        /// <summary>
        /// Status text reporting that a help reference was opened. It has no trailing punctuation,
        /// so callers can append to it.
        /// </summary>
        string TextOpenedHelpReference()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "Ã…bnede hjÃ¦lpreference";
            }
            if (language == "Italiano")
            {
                return "Riferimento aiuto aperto";
            }
            if (language == "Français")
            {
                return "RÃ©fÃ©rence d'aide ouverte";
            }
            if (language == "Español")
            {
                return "Referencia de ayuda abierta";
            }
            if (language == "Deutsch")
            {
                return "Hilfereferenz geÃ¶ffnet";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "Ã£Æ’ËœÃ£Æ’Â«Ã£Æ’â€”Ã¥Â\u008Fâ€šÃ§â€¦Â§Ã£â€šâ€™Ã©â€“â€¹Ã£Â\u0081Â\u008DÃ£Â\u0081Â¾Ã£Â\u0081â€”Ã£Â\u0081Å¸";
            }
            return "Opened help reference";
        }

        /// <summary>
        /// Label that ends with a colon in every language, so the reference itself is meant to
        /// follow it.
        /// </summary>
        string TextHelpReference()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "SDx hjÃ¦lpreference:";
            }
            if (language == "Italiano")
            {
                return "Riferimento guida e SDx:";
            }
            if (language == "Français")
            {
                return "RÃ©fÃ©rence d'aide SDx e :";
            }
            if (language == "Español")
            {
                return "Referencia de ayuda SDx :";
            }
            if (language == "Deutsch")
            {
                return "SDx-Hilfereferenz:";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "SDxÃ£Æ’ËœÃ£Æ’Â«Ã£Æ’â€”Ã¥Â\u008Fâ€šÃ§â€¦Â§:";
            }
            return "SDx help reference:";
        }

        /// <summary>
        /// Prefix that BuildFaultCatalogueDetails places before a fault's section, as "Reference:
        /// &lt;section&gt;" in English.
        /// </summary>
        string TextReferenceLabel()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "Reference";
            }
            if (language == "Italiano")
            {
                return "Riferimento";
            }
            if (language == "Français")
            {
                return "RÃ©fÃ©rence";
            }
            if (language == "Español")
            {
                return "Referencia";
            }
            if (language == "Deutsch")
            {
                return "Referenz";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "Ã¥Â\u008Fâ€šÃ§â€¦Â§";
            }
            return "Reference";
        }

        /// <summary>
        /// Prefix that BuildFaultCatalogueDetails places before a fault's help value, as "Help:
        /// &lt;help&gt;" in English.
        /// </summary>
        string TextHelpLabel()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "HjÃ¦lp";
            }
            if (language == "Italiano")
            {
                return "Guida";
            }
            if (language == "Français")
            {
                return "Aide";
            }
            if (language == "Español")
            {
                return "Ayuda";
            }
            if (language == "Deutsch")
            {
                return "Hilfe";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "Ã£Æ’ËœÃ£Æ’Â«Ã£Æ’â€”";
            }
            return "Help";
        }

        /// <summary>
        /// Produces a single-line description from the first usable source. Example in English:
        /// with both detail fields blank, section "P0101", general blank and help "H12", the result
        /// is "Reference: P0101 / Help: H12".
        /// </summary>
        string BuildFaultCatalogueDetails(FaultDef f)
        {
            // A null fault yields an empty string rather than null, so callers can concatenate or
            // display the result directly.
            if (f == null)
            {
                return string.Empty;
            }
            // referenceDetails is preferred. Each candidate goes through CleanText and then
            // CleanFaultReferenceDetails, and only a result that is still non-blank counts.
            string referenceDetails = CleanFaultReferenceDetails(CleanText(f.referenceDetails));
            if (string.IsNullOrWhiteSpace(referenceDetails))
            {
                // Fallback to the general details field, cleaned the same way, when the reference
                // details are blank after cleaning.
                referenceDetails = CleanFaultReferenceDetails(CleanText(f.details));
            }
            if (!string.IsNullOrWhiteSpace(referenceDetails))
            {
                // Multi-line details are flattened by replacing Environment.NewLine with " / ", so
                // "A\r\nB" on Windows becomes "A / B". A line break in any other form, such as a
                // lone "\n" there, is left unchanged, because Replace matches only the exact
                // sequence.
                return referenceDetails.Replace(Environment.NewLine, " / ");
            }
            // Reached only when both detail fields are blank after cleaning, so the composite
            // below is never mixed with detail text.
            string section = CleanText(f.section);
            // general is prepared with CleanGeneralForDisplay rather than CleanText, unlike the
            // other fields.
            string general = CleanGeneralForDisplay(f.general);
            string help = CleanText(f.help);
            string source = CleanText(f.source);
            // Parts are added in the fixed order section, ID, help, and blank ones are skipped.
            // The "ID" prefix is the same in every language, while the other two prefixes come
            // from the localized label methods.
            List<string> parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(section))
            {
                parts.Add(TextReferenceLabel() + ": " + section);
            }
            if (!string.IsNullOrWhiteSpace(general))
            {
                parts.Add("ID: " + general);
            }
            if (!string.IsNullOrWhiteSpace(help))
            {
                parts.Add(TextHelpLabel() + ": " + help);
            }
            if (parts.Count > 0)
            {
                // With a single part there is no separator, for example just "ID: 42".
                return string.Join(" / ", parts.ToArray());
            }

            // Last resort when every other source is blank. source is computed above but does not
            // appear in any result.
            string comment = CleanText(f.comment);
            // The comment is returned as CleanText produces it, with no label, and may itself be
            // blank.
            return comment;
        }
    }
}
