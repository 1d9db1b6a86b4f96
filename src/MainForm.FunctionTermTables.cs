/*
 * Translates an English diagnostic function title into Japanese or into one of five European
 * languages, then tidies it for display. The title first goes through CleanText, is trimmed of
 * spaces and quotes, and is returned unchanged if it ends up blank. Otherwise the target code
 * picks one of two static tables, and each row is applied in turn as a case-insensitive regex
 * replacement on the text built so far. The Japanese table has one replacement per row, while each
 * European row holds one translation per language, chosen by column. The tables are read-only
 * shared state, their row order matters, and every non-blank title ends in
 * CleanFunctionDisplayTitle.
 */
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        // Japanese replacements, applied in order: { pattern, replacement }.
        private static readonly string[][] JapaneseFunctionTerms =
        {
            new[] { @"\bFault Codes\b", "Ã¦â€¢â€¦Ã©Å¡Å“Ã£â€šÂ³Ã£Æ’Â¼Ã£Æ’â€°" },
            new[] { @"\bFault Guide\b", "Ã¦â€¢â€¦Ã©Å¡Å“Ã£â€šÂ¬Ã£â€šÂ¤Ã£Æ’â€°" },
            new[] { @"\bFault Finding\b", "Ã¦â€¢â€¦Ã©Å¡Å“Ã¨Â¨ÂºÃ¦â€“Â\u00AD" },
            new[] { @"\bRead Faults\b", "Ã¦â€¢â€¦Ã©Å¡Å“Ã¨ÂªÂ\u00ADÃ¥Â\u008Fâ€“" },
            new[] { @"\bClear Faults\b", "Ã¦â€¢â€¦Ã©Å¡Å“Ã¦Â¶Ë†Ã¥Å½Â»" },
            new[] { @"\bRead Parameters\b", "Ã£Æ’â€˜Ã£Æ’Â©Ã£Æ’Â¡Ã£Æ’Â¼Ã£â€šÂ¿Ã¨ÂªÂ\u00ADÃ¥Â\u008Fâ€“" },
            new[] { @"\bAutomatic Dashboard Diagnosis\b", "Ã£Æ’Â¡Ã£Æ’Â¼Ã£â€šÂ¿Ã£Æ’Â¼Ã£Æ’â€˜Ã£Æ’Â\u008DÃ£Æ’Â«Ã¨â€¡ÂªÃ¥â€¹â€¢Ã¨Â¨ÂºÃ¦â€“Â\u00AD" },
            new[] { @"\bISO Code Check\b", "ISOÃ£â€šÂ³Ã£Æ’Â¼Ã£Æ’â€°Ã§Â¢ÂºÃ¨ÂªÂ\u008D" },
            new[] { @"\bError Check\b", "Ã£â€šÂ¨Ã£Æ’Â©Ã£Æ’Â¼Ã£Æ’Â\u0081Ã£â€šÂ§Ã£Æ’Æ’Ã£â€šÂ¯" },
            new[] { @"\bWarning Lights\b", "Ã¨Â\u00ADÂ¦Ã¥â€˜Å\u00A0Ã§Â\u0081Â¯" },
            new[] { @"\bMulti[- ]function Display\b", "Ã£Æ’Å¾Ã£Æ’Â«Ã£Æ’Â\u0081Ã£Æ’â€¢Ã£â€šÂ¡Ã£Æ’Â³Ã£â€šÂ¯Ã£â€šÂ·Ã£Æ’Â§Ã£Æ’Â³Ã¨Â¡Â¨Ã§Â¤Âº" },
            new[] { @"\bFuel LED, Display, Alarm\b", "Ã§â€¡Æ’Ã¦â€“â„¢LEDÃ£Æ’Â»Ã¨Â¡Â¨Ã§Â¤ÂºÃ£Æ’Â»Ã£â€šÂ¢Ã£Æ’Â©Ã£Æ’Â¼Ã£Æ’Â\u00A0" },
            new[] { @"\bECU Configuration - Market Type\b", "ECUÃ¨Â¨Â\u00ADÃ¥Â®Å¡ - Ã¥Â¸â€šÃ¥Â\u00A0Â´Ã£â€šÂ¿Ã£â€šÂ¤Ã£Æ’â€”" },
            new[] { @"\bHistorical Data\b", "Ã¥Â±Â¥Ã¦Â\u00ADÂ´Ã£Æ’â€¡Ã£Æ’Â¼Ã£â€šÂ¿" },
            new[] { @"\bVehicle Interventions\b", "Ã¨Â»Å\u00A0Ã¤Â¸Â¡Ã¤Â½Å“Ã¦Â¥Â\u00ADÃ¥Â±Â¥Ã¦Â\u00ADÂ´" },
            new[] { @"\bOdometer Zero Setting\b", "Ã£â€šÂªÃ£Æ’â€°Ã£Æ’Â¡Ã£Æ’Â¼Ã£â€šÂ¿Ã£Æ’Â¼Ã£â€šÂ¼Ã£Æ’Â\u00ADÃ¨Â¨Â\u00ADÃ¥Â®Å¡" },
            new[] { @"\bInitialization\b", "Ã¥Ë†Â\u009DÃ¦Å“Å¸Ã¥Å’â€“" },
            new[] { @"\bWiring Connection\b", "Ã©â€¦Â\u008DÃ§Â·Å¡Ã¦Å½Â¥Ã§Â¶Å¡" },
            new[] { @"\bRelease Request\b", "Ã£Æ’Â\u0090Ã£Æ’Â¼Ã£â€šÂ¸Ã£Æ’Â§Ã£Æ’Â³Ã¨Â¦Â\u0081Ã¦Â±â€š" },
            new[] { @"\bPedal Released\b", "Ã£Æ’Å¡Ã£Æ’â‚¬Ã£Æ’Â«Ã¨Â§Â£Ã¦â€\u009DÂ¾" },
            new[] { @"\bMaximum Pedal Travel\b", "Ã¦Å“â‚¬Ã¥Â¤Â§Ã£Æ’Å¡Ã£Æ’â‚¬Ã£Æ’Â«Ã£â€šÂ¹Ã£Æ’Ë†Ã£Æ’Â\u00ADÃ£Æ’Â¼Ã£â€šÂ¯" },
            new[] { @"\bSelf[- ]Learning\b", "Ã¨â€¡ÂªÃ¥Â·Â±Ã¥Â\u00ADÂ¦Ã§Â¿â€™" },
            new[] { @"\bClutch Configuration\b", "Ã£â€šÂ¯Ã£Æ’Â©Ã£Æ’Æ’Ã£Æ’Â\u0081Ã¨Â¨Â\u00ADÃ¥Â®Å¡" },
            new[] { @"\bController Reset\b", "Ã£â€šÂ³Ã£Æ’Â³Ã£Æ’Ë†Ã£Æ’Â\u00ADÃ£Æ’Â¼Ã£Æ’Â©Ã£Æ’Â¼Ã£Æ’ÂªÃ£â€šÂ»Ã£Æ’Æ’Ã£Æ’Ë†" },
            new[] { @"\bAirbag connection\b", "Ã£â€šÂ¨Ã£â€šÂ¢Ã£Æ’Â\u0090Ã£Æ’Æ’Ã£â€šÂ°Ã¦Å½Â¥Ã§Â¶Å¡" },
            new[] { @"\bFailure warn\.light\b", "Ã¦â€¢â€¦Ã©Å¡Å“Ã¨Â\u00ADÂ¦Ã¥â€˜Å\u00A0Ã§Â\u0081Â¯" },
            new[] { @"\bPump Motor\b", "Ã£Æ’Â\u009DÃ£Æ’Â³Ã£Æ’â€”Ã£Æ’Â¢Ã£Æ’Â¼Ã£â€šÂ¿Ã£Æ’Â¼" },
            new[] { @"\bSolenoid Valve\b", "Ã£â€šÂ½Ã£Æ’Â¬Ã£Æ’Å½Ã£â€šÂ¤Ã£Æ’â€°Ã£Æ’Â\u0090Ã£Æ’Â«Ã£Æ’â€“" },
            new[] { @"\bSpeed Sensor\b", "Ã©â‚¬Å¸Ã¥ÂºÂ¦Ã£â€šÂ»Ã£Æ’Â³Ã£â€šÂµÃ£Æ’Â¼" },
            new[] { @"\bHysteresis Battery Voltage\b", "Ã£Æ’â€™Ã£â€šÂ¹Ã£Æ’â€\u00A0Ã£Æ’ÂªÃ£â€šÂ·Ã£â€šÂ¹Ã¤Â»ËœÃ£Â\u0081Â\u008DÃ£Æ’Â\u0090Ã£Æ’Æ’Ã£Æ’â€\u00A0Ã£Æ’ÂªÃ£Æ’Â¼Ã©â€ºÂ»Ã¥Å“Â§" },
            new[] { @"\bBattery Voltage\b", "Ã£Æ’Â\u0090Ã£Æ’Æ’Ã£Æ’â€\u00A0Ã£Æ’ÂªÃ£Æ’Â¼Ã©â€ºÂ»Ã¥Å“Â§" },
            new[] { @"\bEngine Speed\b", "Ã£â€šÂ¨Ã£Æ’Â³Ã£â€šÂ¸Ã£Æ’Â³Ã¥â€ºÅ¾Ã¨Â»Â¢Ã¦â€¢Â°" },
            new[] { @"\bActuators\b", "Ã£â€šÂ¢Ã£â€šÂ¯Ã£Æ’Â\u0081Ã£Æ’Â¥Ã£â€šÂ¨Ã£Æ’Â¼Ã£â€šÂ¿" },
            new[] { @"\bActuator\b", "Ã£â€šÂ¢Ã£â€šÂ¯Ã£Æ’Â\u0081Ã£Æ’Â¥Ã£â€šÂ¨Ã£Æ’Â¼Ã£â€šÂ¿" },
            new[] { @"\bCycles\b", "Ã£â€šÂµÃ£â€šÂ¤Ã£â€šÂ¯Ã£Æ’Â«" },
            new[] { @"\bCycle\b", "Ã£â€šÂµÃ£â€šÂ¤Ã£â€šÂ¯Ã£Æ’Â«" },
            new[] { @"\bProcedures\b", "Ã¦â€°â€¹Ã©Â\u00A0â€\u00A0" },
            new[] { @"\bProcedure\b", "Ã¦â€°â€¹Ã©Â\u00A0â€\u00A0" },
            new[] { @"\bProgramming\b", "Ã£Æ’â€”Ã£Æ’Â\u00ADÃ£â€šÂ°Ã£Æ’Â©Ã£Æ’Å¸Ã£Æ’Â³Ã£â€šÂ°" },
            new[] { @"\bCoding\b", "Ã£â€šÂ³Ã£Æ’Â¼Ã£Æ’â€¡Ã£â€šÂ£Ã£Æ’Â³Ã£â€šÂ°" },
            new[] { @"\bParameters\b", "Ã£Æ’â€˜Ã£Æ’Â©Ã£Æ’Â¡Ã£Æ’Â¼Ã£â€šÂ¿" },
            new[] { @"\bParameter\b", "Ã£Æ’â€˜Ã£Æ’Â©Ã£Æ’Â¡Ã£Æ’Â¼Ã£â€šÂ¿" },
            new[] { @"\bFaults\b", "Ã¦â€¢â€¦Ã©Å¡Å“" },
            new[] { @"\bFault\b", "Ã¦â€¢â€¦Ã©Å¡Å“" },
            new[] { @"\bReady\b", "Ã¦Âºâ€“Ã¥â€šâ„¢Ã¥Â®Å’Ã¤Âºâ€\u00A0" },
            new[] { @"\bActive\b", "Ã£â€šÂ¢Ã£â€šÂ¯Ã£Æ’â€\u00A0Ã£â€šÂ£Ã£Æ’â€“" },
            new[] { @"\bLocked\b", "Ã£Æ’Â\u00ADÃ£Æ’Æ’Ã£â€šÂ¯Ã¤Â¸Â\u00AD" },
            new[] { @"\bHelp\b", "Ã£Æ’ËœÃ£Æ’Â«Ã£Æ’â€”" },
            new[] { @"\bShow Live\b", "Ã£Æ’Â©Ã£â€šÂ¤Ã£Æ’â€“Ã¨Â¡Â¨Ã§Â¤Âº" },
            new[] { @"\bImport Actions\b", "Ã£â€šÂ¢Ã£â€šÂ¯Ã£â€šÂ·Ã£Æ’Â§Ã£Æ’Â³Ã¨ÂªÂ\u00ADÃ¨Â¾Â¼" },
            new[] { @"\bClear \+ Re-read\b", "Ã¦Â¶Ë†Ã¥Å½Â» + Ã¥â€\u00A0Â\u008DÃ¨ÂªÂ\u00ADÃ¥Â\u008Fâ€“" },
            new[] { @"\bConfirm OK\b", "OKÃ§Â¢ÂºÃ¨ÂªÂ\u008D" },
            new[] { @"\bNot OK\b", "NG" },
            new[] { @"\bNext\b", "Ã¦Â¬Â¡Ã£Â\u0081Â¸" },
            new[] { @"\bClose\b", "Ã©â€“â€°Ã£Â\u0081ËœÃ£â€šâ€¹" },
            new[] { @"\bName\b", "Ã¥Â\u0090Â\u008DÃ§Â§Â°" },
            new[] { @"\bLicense\b", "Ã£Æ’Â©Ã£â€šÂ¤Ã£â€šÂ»Ã£Æ’Â³Ã£â€šÂ¹" },
            new[] { @"\bRun\b", "Ã¥Â®Å¸Ã¨Â¡Å’" },
            new[] { @"\bAction\b", "Ã£â€šÂ¢Ã£â€šÂ¯Ã£â€šÂ·Ã£Æ’Â§Ã£Æ’Â³" },
            new[] { @"\bResult\b", "Ã§ÂµÂ\u0090Ã¦Å¾Å“" },
            new[] { @"\bStep\b", "Ã£â€šÂ¹Ã£Æ’â€\u00A0Ã£Æ’Æ’Ã£Æ’â€”" },
            new[] { @"\bGuide\b", "Ã£â€šÂ¬Ã£â€šÂ¤Ã£Æ’â€°" },
            new[] { @"\bChecklist\b", "Ã£Æ’Â\u0081Ã£â€šÂ§Ã£Æ’Æ’Ã£â€šÂ¯Ã£Æ’ÂªÃ£â€šÂ¹Ã£Æ’Ë†" },
            new[] { @"\bStatistical Data Transfer\b", "Ã§ÂµÂ±Ã¨Â¨Ë†Ã£Æ’â€¡Ã£Æ’Â¼Ã£â€šÂ¿Ã¨Â»Â¢Ã©â‚¬Â\u0081" },
            new[] { @"\bDashboard Configuration\b", "Ã£Æ’Â¡Ã£Æ’Â¼Ã£â€šÂ¿Ã£Æ’Â¼Ã£Æ’â€˜Ã£Æ’Â\u008DÃ£Æ’Â«Ã¨Â¨Â\u00ADÃ¥Â®Å¡" },
            new[] { @"\bConfiguration Dashboard\b", "Ã£Æ’Â¡Ã£Æ’Â¼Ã£â€šÂ¿Ã£Æ’Â¼Ã£Æ’â€˜Ã£Æ’Â\u008DÃ£Æ’Â«Ã¨Â¨Â\u00ADÃ¥Â®Å¡" },
            new[] { @"\bConfiguration\b", "Ã¨Â¨Â\u00ADÃ¥Â®Å¡" },
            new[] { @"\bMarket Type\b", "Ã¥Â¸â€šÃ¥Â\u00A0Â´Ã£â€šÂ¿Ã£â€šÂ¤Ã£Æ’â€”" },
            new[] { @"\bInstrument Cluster Replacement\b", "Ã£Æ’Â¡Ã£Æ’Â¼Ã£â€šÂ¿Ã£Æ’Â¼Ã£Æ’â€˜Ã£Æ’Â\u008DÃ£Æ’Â«Ã¤ÂºÂ¤Ã¦Â\u008Fâ€º" },
            new[] { @"\bECU replacement preparation\b", "ECUÃ¤ÂºÂ¤Ã¦Â\u008Fâ€ºÃ¦Âºâ€“Ã¥â€šâ„¢" },
            new[] { @"\bRestore previous backup\b", "Ã¤Â»Â¥Ã¥â€°Â\u008DÃ£Â\u0081Â®Ã£Æ’Â\u0090Ã£Æ’Æ’Ã£â€šÂ¯Ã£â€šÂ¢Ã£Æ’Æ’Ã£Æ’â€”Ã¥Â¾Â©Ã¥â€¦Æ’" },
            new[] { @"\bCoolant Temperature\b", "Ã¥â€\u00A0Â·Ã¥Â\u008DÂ´Ã¦Â°Â´Ã¦Â¸Â©Ã¥ÂºÂ¦" },
            new[] { @"\bOutside Temperature\b", "Ã¥Â¤â€“Ã¦Â°â€”Ã¦Â¸Â©" },
            new[] { @"\bOil Temperature\b", "Ã¦Â²Â¹Ã¦Â¸Â©" },
            new[] { @"\bOil Pressure Sensor\b", "Ã¦Â²Â¹Ã¥Å“Â§Ã£â€šÂ»Ã£Æ’Â³Ã£â€šÂµÃ£Æ’Â¼" },
            new[] { @"\bFuel Level Sensor\b", "Ã§â€¡Æ’Ã¦â€“â„¢Ã£Æ’Â¬Ã£Æ’â„¢Ã£Æ’Â«Ã£â€šÂ»Ã£Æ’Â³Ã£â€šÂµÃ£Æ’Â¼" },
            new[] { @"\bOil Pressure\b", "Ã¦Â²Â¹Ã¥Å“Â§" },
            new[] { @"\bFuel Level\b", "Ã§â€¡Æ’Ã¦â€“â„¢Ã£Æ’Â¬Ã£Æ’â„¢Ã£Æ’Â«" },
            new[] { @"\bVehicle Speed\b", "Ã¨Â»Å\u00A0Ã©â‚¬Å¸" },
            new[] { @"\bShock Absorber Control\b", "Ã£â€šÂ·Ã£Æ’Â§Ã£Æ’Æ’Ã£â€šÂ¯Ã£â€šÂ¢Ã£Æ’â€“Ã£â€šÂ½Ã£Æ’Â¼Ã£Æ’Â\u0090Ã£Æ’Â¼Ã¥Ë†Â¶Ã¥Â¾Â¡" },
            new[] { @"\bDriver Window Contr\.?\b", "Ã©Â\u0081â€¹Ã¨Â»Â¢Ã¥Â¸Â\u00ADÃ£â€šÂ¦Ã£â€šÂ£Ã£Æ’Â³Ã£Æ’â€°Ã£â€šÂ¦Ã¦â€œÂ\u008DÃ¤Â½Å“" },
            new[] { @"\bPass\. Window Contr\.?\b", "Ã¥Å\u00A0Â©Ã¦â€°â€¹Ã¥Â¸Â\u00ADÃ£â€šÂ¦Ã£â€šÂ£Ã£Æ’Â³Ã£Æ’â€°Ã£â€šÂ¦Ã¦â€œÂ\u008DÃ¤Â½Å“" },
            new[] { @"\bDriver Door Ext\. Handle\b", "Ã©Â\u0081â€¹Ã¨Â»Â¢Ã¥Â¸Â\u00ADÃ£Æ’â€°Ã£â€šÂ¢Ã¥Â¤â€“Ã¥Â\u0081Â´Ã£Æ’Â\u008FÃ£Æ’Â³Ã£Æ’â€°Ã£Æ’Â«" },
            new[] { @"\bDriver Door Int\. Handle\b", "Ã©Â\u0081â€¹Ã¨Â»Â¢Ã¥Â¸Â\u00ADÃ£Æ’â€°Ã£â€šÂ¢Ã¥â€\u00A0â€¦Ã¥Â\u0081Â´Ã£Æ’Â\u008FÃ£Æ’Â³Ã£Æ’â€°Ã£Æ’Â«" },
            new[] { @"\bDriver Side Door Lock Control\b", "Ã©Â\u0081â€¹Ã¨Â»Â¢Ã¥Â¸Â\u00ADÃ¥Â\u0081Â´Ã£Æ’â€°Ã£â€šÂ¢Ã£Æ’Â\u00ADÃ£Æ’Æ’Ã£â€šÂ¯Ã¥Ë†Â¶Ã¥Â¾Â¡" },
            new[] { @"\bDriver Door Status\b", "Ã©Â\u0081â€¹Ã¨Â»Â¢Ã¥Â¸Â\u00ADÃ£Æ’â€°Ã£â€šÂ¢Ã§Å\u00A0Â¶Ã¦â€¦â€¹" },
            new[] { @"\bDriver Door-Lock Motor\b", "Ã©Â\u0081â€¹Ã¨Â»Â¢Ã¥Â¸Â\u00ADÃ£Æ’â€°Ã£â€šÂ¢Ã£Æ’Â\u00ADÃ£Æ’Æ’Ã£â€šÂ¯Ã£Æ’Â¢Ã£Æ’Â¼Ã£â€šÂ¿Ã£Æ’Â¼" },
            new[] { @"\bDriver Window Stop\b", "Ã©Â\u0081â€¹Ã¨Â»Â¢Ã¥Â¸Â\u00ADÃ£â€šÂ¦Ã£â€šÂ£Ã£Æ’Â³Ã£Æ’â€°Ã£â€šÂ¦Ã¥Â\u0081Å“Ã¦Â\u00ADÂ¢Ã¤Â½Â\u008DÃ§Â½Â®" },
            new[] { @"\bPass\. Door Ext\. Handle\b", "Ã¥Å\u00A0Â©Ã¦â€°â€¹Ã¥Â¸Â\u00ADÃ£Æ’â€°Ã£â€šÂ¢Ã¥Â¤â€“Ã¥Â\u0081Â´Ã£Æ’Â\u008FÃ£Æ’Â³Ã£Æ’â€°Ã£Æ’Â«" },
            new[] { @"\bPass\. Door Int\. Handle\b", "Ã¥Å\u00A0Â©Ã¦â€°â€¹Ã¥Â¸Â\u00ADÃ£Æ’â€°Ã£â€šÂ¢Ã¥â€\u00A0â€¦Ã¥Â\u0081Â´Ã£Æ’Â\u008FÃ£Æ’Â³Ã£Æ’â€°Ã£Æ’Â«" },
            new[] { @"\bPassenger Side Door Lock Control\b", "Ã¥Å\u00A0Â©Ã¦â€°â€¹Ã¥Â¸Â\u00ADÃ¥Â\u0081Â´Ã£Æ’â€°Ã£â€šÂ¢Ã£Æ’Â\u00ADÃ£Æ’Æ’Ã£â€šÂ¯Ã¥Ë†Â¶Ã¥Â¾Â¡" },
            new[] { @"\bPass\. Door Status\b", "Ã¥Å\u00A0Â©Ã¦â€°â€¹Ã¥Â¸Â\u00ADÃ£Æ’â€°Ã£â€šÂ¢Ã§Å\u00A0Â¶Ã¦â€¦â€¹" },
            new[] { @"\bPass\. Door-Lock Motor\b", "Ã¥Å\u00A0Â©Ã¦â€°â€¹Ã¥Â¸Â\u00ADÃ£Æ’â€°Ã£â€šÂ¢Ã£Æ’Â\u00ADÃ£Æ’Æ’Ã£â€šÂ¯Ã£Æ’Â¢Ã£Æ’Â¼Ã£â€šÂ¿Ã£Æ’Â¼" },
            new[] { @"\bPass\. Window Stop\b", "Ã¥Å\u00A0Â©Ã¦â€°â€¹Ã¥Â¸Â\u00ADÃ£â€šÂ¦Ã£â€šÂ£Ã£Æ’Â³Ã£Æ’â€°Ã£â€šÂ¦Ã¥Â\u0081Å“Ã¦Â\u00ADÂ¢Ã¤Â½Â\u008DÃ§Â½Â®" },
            new[] { @"\bDoors By Immobilizer Status\b", "Ã£â€šÂ¤Ã£Æ’Â¢Ã£Æ’â€œÃ£Æ’Â©Ã£â€šÂ¤Ã£â€šÂ¶Ã£Æ’Â¼Ã£Â\u0081Â«Ã£â€šË†Ã£â€šâ€¹Ã£Æ’â€°Ã£â€šÂ¢Ã§Å\u00A0Â¶Ã¦â€¦â€¹" },
            new[] { @"\bTachometer Sensor Input\b", "Ã£â€šÂ¿Ã£â€šÂ³Ã£Æ’Â¡Ã£Æ’Â¼Ã£â€šÂ¿Ã£Æ’Â¼Ã£â€šÂ»Ã£Æ’Â³Ã£â€šÂµÃ£Æ’Â¼Ã¥â€¦Â¥Ã¥Å\u00A0â€º" },
            new[] { @"\bInternal Error\b", "Ã¥â€\u00A0â€¦Ã©Æ’Â¨Ã£â€šÂ¨Ã£Æ’Â©Ã£Æ’Â¼" },
            new[] { @"\bDashboard CAN\b", "Ã£Æ’Â¡Ã£Æ’Â¼Ã£â€šÂ¿Ã£Æ’Â¼Ã£Æ’â€˜Ã£Æ’Â\u008DÃ£Æ’Â«CAN" },
            new[] { @"\bEngine Ground\b", "Ã£â€šÂ¨Ã£Æ’Â³Ã£â€šÂ¸Ã£Æ’Â³Ã£â€šÂ¢Ã£Æ’Â¼Ã£â€šÂ¹" },
            new[] { @"\bAlternator Charge\b", "Ã£â€šÂªÃ£Æ’Â«Ã£â€šÂ¿Ã£Æ’Â\u008DÃ£Æ’Â¼Ã£â€šÂ¿Ã£Æ’Â¼Ã¥â€¦â€¦Ã©â€ºÂ»" },
            new[] { @"\bASR Cut-Out Control\b", "ASRÃ£â€šÂ«Ã£Æ’Æ’Ã£Æ’Ë†Ã£â€šÂ¢Ã£â€šÂ¦Ã£Æ’Ë†Ã¥Ë†Â¶Ã¥Â¾Â¡" },
            new[] { @"\bBrake Pad Wear\b", "Ã£Æ’â€“Ã£Æ’Â¬Ã£Æ’Â¼Ã£â€šÂ\u00ADÃ£Æ’â€˜Ã£Æ’Æ’Ã£Æ’â€°Ã¦â€˜Â©Ã¨â‚¬â€”" },
            new[] { @"\bBrake Wear Warning Light\b", "Ã£Æ’â€“Ã£Æ’Â¬Ã£Æ’Â¼Ã£â€šÂ\u00ADÃ¦â€˜Â©Ã¨â‚¬â€”Ã¨Â\u00ADÂ¦Ã¥â€˜Å\u00A0Ã§Â\u0081Â¯" },
            new[] { @"\bCheck Engine Warning Light\b", "Ã£Æ’Â\u0081Ã£â€šÂ§Ã£Æ’Æ’Ã£â€šÂ¯Ã£â€šÂ¨Ã£Æ’Â³Ã£â€šÂ¸Ã£Æ’Â³Ã¨Â\u00ADÂ¦Ã¥â€˜Å\u00A0Ã§Â\u0081Â¯" },
            new[] { @"\bSuspensions\b", "Ã£â€šÂµÃ£â€šÂ¹Ã£Æ’Å¡Ã£Æ’Â³Ã£â€šÂ·Ã£Æ’Â§Ã£Æ’Â³" },
            new[] { @"\bDriver\b", "Ã©Â\u0081â€¹Ã¨Â»Â¢Ã¥Â¸Â\u00AD" },
            new[] { @"\bPassenger\b", "Ã¥Å\u00A0Â©Ã¦â€°â€¹Ã¥Â¸Â\u00AD" },
            new[] { @"\bLeft\b", "Ã¥Â·Â¦" },
            new[] { @"\bRight\b", "Ã¥Â\u008FÂ³" },
            new[] { @"\bFront\b", "Ã¥â€°Â\u008D" },
            new[] { @"\bRear\b", "Ã¥Â¾Å’" },
            new[] { @"\bTemperature\b", "Ã¦Â¸Â©Ã¥ÂºÂ¦" },
            new[] { @"\bPressure\b", "Ã¥Å“Â§Ã¥Å\u00A0â€º" },
            new[] { @"\bSensor\b", "Ã£â€šÂ»Ã£Æ’Â³Ã£â€šÂµÃ£Æ’Â¼" },
            new[] { @"\bValve\b", "Ã£Æ’Â\u0090Ã£Æ’Â«Ã£Æ’â€“" },
            new[] { @"\bRelay\b", "Ã£Æ’ÂªÃ£Æ’Â¬Ã£Æ’Â¼" },
            new[] { @"\bMotor\b", "Ã£Æ’Â¢Ã£Æ’Â¼Ã£â€šÂ¿Ã£Æ’Â¼" }
        };

        // European replacements, applied in order: { pattern, Danish, Italian, French, Spanish, German }.
        private static readonly string[][] EuropeanFunctionTerms =
        {
            new[] { @"\bFault Codes\b", "Fejlkoder", "Codici guasto", "Codes dÃ©faut", "CÃƒÂ³digos de fallos", "Fehlercodes" },
            new[] { @"\bFault Guide\b", "Fejlguide", "Guida guasti", "Guide dÃ©fauts", "GuÃƒÂ\u00ADa de fallos", "Fehlerleitfaden" },
            new[] { @"\bFault Finding\b", "Fejlfinding", "Ricerca guasti", "Recherche de panne", "BÃƒÂºsqueda de fallos", "Fehlersuche" },
            new[] { @"\bRead Faults\b", "LÃ¦s fejl", "Leggi guasti", "Lire dÃ©fauts", "Leer fallos", "Fehler lesen" },
            new[] { @"\bClear Faults\b", "Ryd fejl", "Cancella guasti", "Effacer dÃ©fauts", "Borrar fallos", "Fehler lÃ¶schen" },
            new[] { @"\bRead Parameters\b", "LÃ¦s parametre", "Leggi parametri", "Lire paramÃ¨tres", "Leer parÃƒÂ¡metros", "Parameter lesen" },
            new[] { @"\bAutomatic Dashboard Diagnosis\b", "Automatisk instrumentdiagnose", "Diagnosi automatica cruscotto", "Diagnostic automatique tableau de bord", "DiagnÃƒÂ³stico automÃƒÂ¡tico del cuadro", "Automatische Kombiinstrument-Diagnose" },
            new[] { @"\bISO Code Check\b", "ISO-kodekontrol", "Controllo codice ISO", "ContrÃƒÂ´le code ISO", "Control cÃƒÂ³digo ISO", "ISO-Code-PrÃ¼fung" },
            new[] { @"\bError Check\b", "Fejlkontrol", "Controllo errori", "ContrÃƒÂ´le erreurs", "Control de errores", "FehlerprÃ¼fung" },
            new[] { @"\bWarning Lights\b", "Advarselslamper", "Spie", "TÃ©moins", "Testigos", "Kontrollleuchten" },
            new[] { @"\bMulti[- ]function Display\b", "Multifunktionsdisplay", "Display multifunzione", "Afficheur multifonction", "Pantalla multifunciÃƒÂ³n", "Mehrfunktionsanzeige" },
            new[] { @"\bFuel LED, Display, Alarm\b", "BrÃ¦ndstof-LED, display, alarm", "LED carburante, display, allarme", "DEL carburant, affichage, alarme", "LED combustible, pantalla, alarma", "Kraftstoff-LED, Anzeige, Alarm" },
            new[] { @"\bECU Configuration - Market Type\b", "ECU-konfiguration - markedstype", "Configurazione ECU - tipo mercato", "Configuration ECU - type marchÃ©", "ConfiguraciÃƒÂ³n ECU - tipo mercado", "ECU-Konfiguration - Markttyp" },
            new[] { @"\bHistorical Data\b", "Historiske data", "Dati storici", "DonnÃ©es historiques", "Datos histÃƒÂ³ricos", "Historische Daten" },
            new[] { @"\bVehicle Interventions\b", "KÃ¸retÃ¸jsinterventioner", "Interventi veicolo", "Interventions vÃ©hicule", "Intervenciones del vehÃƒÂ\u00ADculo", "Fahrzeugeingriffe" },
            new[] { @"\bOdometer Zero Setting\b", "Nulstilling af kilometertÃ¦ller", "Azzeramento odometro", "Remise ÃƒÂ\u00A0 zÃ©ro odomÃ¨tre", "Puesta a cero del odÃƒÂ³metro", "KilometerzÃ¤hler-Nullstellung" },
            new[] { @"\bInitialization\b", "Initialisering", "Inizializzazione", "Initialisation", "InicializaciÃƒÂ³n", "Initialisierung" },
            new[] { @"\bWiring Connection\b", "Ledningsforbindelse", "Collegamento cablaggio", "Connexion cÃƒÂ¢blage", "ConexiÃƒÂ³n de cableado", "Kabelverbindung" },
            new[] { @"\bRelease Request\b", "VersionsforespÃ¸rgsel", "Richiesta versioni", "Demande versions", "Solicitud de versiones", "Versionsabfrage" },
            new[] { @"\bPedal Released\b", "Pedal sluppet", "Pedale rilasciato", "PÃ©dale relÃƒÂ¢chÃ©e", "Pedal soltado", "Pedal losgelassen" },
            new[] { @"\bMaximum Pedal Travel\b", "Maksimal pedalvandring", "Corsa massima pedale", "Course maximale pÃ©dale", "Recorrido mÃƒÂ¡ximo del pedal", "Maximaler Pedalweg" },
            new[] { @"\bSelf[- ]Learning\b", "SelvlÃ¦ring", "Autoapprendimento", "Auto-apprentissage", "Autoaprendizaje", "Selbstlernen" },
            new[] { @"\bClutch Configuration\b", "Koblingskonfiguration", "Configurazione frizione", "Configuration embrayage", "ConfiguraciÃƒÂ³n embrague", "Kupplungskonfiguration" },
            new[] { @"\bController Reset\b", "Styreenhedsreset", "Reset centralina", "RÃ©initialisation calculateur", "Reset controlador", "SteuergerÃ¤t-Reset" },
            new[] { @"\bAirbag connection\b", "Airbag-forbindelse", "Collegamento airbag", "Connexion airbag", "ConexiÃƒÂ³n airbag", "Airbag-Verbindung" },
            new[] { @"\bFailure warn\.light\b", "Fejladvarselslampe", "Spia guasto", "TÃ©moin dÃ©faut", "Testigo de fallo", "Fehlerwarnleuchte" },
            new[] { @"\bPump Motor\b", "Pumpemotor", "Motore pompa", "Moteur pompe", "Motor bomba", "Pumpenmotor" },
            new[] { @"\bSolenoid Valve\b", "Magnetventil", "Elettrovalvola", "Ãƒâ€°lectrovanne", "ElectrovÃƒÂ¡lvula", "Magnetventil" },
            new[] { @"\bSpeed Sensor\b", "Hastighedssensor", "Sensore velocitÃƒÂ\u00A0", "Capteur vitesse", "Sensor velocidad", "Geschwindigkeitssensor" },
            new[] { @"\bBattery Voltage\b", "BatterispÃ¦nding", "Tensione batteria", "Tension batterie", "TensiÃƒÂ³n baterÃƒÂ\u00ADa", "Batteriespannung" },
            new[] { @"\bEngine Speed\b", "Motoromdrejninger", "Giri motore", "Tours moteur", "Revoluciones motor", "Motordrehzahl" },
            new[] { @"\bActuators\b", "Aktuatorer", "Attuatori", "Actionneurs", "Actuadores", "Aktuatoren" },
            new[] { @"\bActuator\b", "Aktuator", "Attuatore", "Actionneur", "Actuador", "Aktuator" },
            new[] { @"\bCycles\b", "Cyklusser", "Cicli", "Cycles", "Ciclos", "Zyklen" },
            new[] { @"\bCycle\b", "Cyklus", "Ciclo", "Cycle", "Ciclo", "Zyklus" },
            new[] { @"\bProcedures\b", "Procedurer", "Procedure", "ProcÃ©dures", "Procedimientos", "Prozeduren" },
            new[] { @"\bProcedure\b", "Procedure", "Procedura", "ProcÃ©dure", "Procedimiento", "Prozedur" },
            new[] { @"\bProgramming\b", "Programmering", "Programmazione", "Programmation", "ProgramaciÃƒÂ³n", "Programmierung" },
            new[] { @"\bCoding\b", "Kodning", "Codifica", "Codage", "CodificaciÃƒÂ³n", "Codierung" },
            new[] { @"\bParameters\b", "Parametre", "Parametri", "ParamÃ¨tres", "ParÃƒÂ¡metros", "Parameter" },
            new[] { @"\bParameter\b", "Parameter", "Parametro", "ParamÃ¨tre", "ParÃƒÂ¡metro", "Parameter" },
            new[] { @"\bFaults\b", "Fejl", "Guasti", "DÃ©fauts", "Fallos", "Fehler" },
            new[] { @"\bFault\b", "Fejl", "Guasto", "DÃ©faut", "Fallo", "Fehler" },
            new[] { @"\bReady\b", "Klar", "Pronto", "PrÃªt", "Listo", "Bereit" },
            new[] { @"\bActive\b", "Aktiv", "Attivo", "Actif", "Activo", "Aktiv" },
            new[] { @"\bLocked\b", "LÃ¥st", "Bloccato", "VerrouillÃ©", "Bloqueado", "Gesperrt" },
            new[] { @"\bHelp\b", "HjÃ¦lp", "Aiuto", "Aide", "Ayuda", "Hilfe" },
            new[] { @"\bDriver\b", "FÃ¸rer", "Conducente", "Conducteur", "Conductor", "Fahrer" },
            new[] { @"\bPassenger\b", "Passager", "Passeggero", "Passager", "Pasajero", "Beifahrer" },
            new[] { @"\bLeft\b", "Venstre", "Sinistro", "Gauche", "Izquierdo", "Links" },
            new[] { @"\bRight\b", "HÃ¸jre", "Destro", "Droit", "Derecho", "Rechts" },
            new[] { @"\bFront\b", "For", "Anteriore", "Avant", "Delantero", "Vorn" },
            new[] { @"\bRear\b", "Bag", "Posteriore", "ArriÃ¨re", "Trasero", "Hinten" },
            new[] { @"\bTemperature\b", "Temperatur", "Temperatura", "TempÃ©rature", "Temperatura", "Temperatur" },
            new[] { @"\bPressure\b", "Tryk", "Pressione", "Pression", "PresiÃƒÂ³n", "Druck" },
            new[] { @"\bSensor\b", "Sensor", "Sensore", "Capteur", "Sensor", "Sensor" },
            new[] { @"\bValve\b", "Ventil", "Valvola", "Valve", "VÃƒÂ¡lvula", "Ventil" },
            new[] { @"\bRelay\b", "RelÃ¦", "RelÃ¨", "Relais", "RelÃ©", "Relais" },
            new[] { @"\bMotor\b", "Motor", "Motore", "Moteur", "Motor", "Motor" },
            new[] { @"\bFault Finding Step\b", "Fejlfindingstrin", "Passo ricerca guasti", "Ãƒâ€°tape recherche de panne", "Paso de bÃƒÂºsqueda de fallos", "Fehlersuchschritt" },
            new[] { @"\bFault Finding checklist\b", "Fejlfindingstjekliste", "Checklist ricerca guasti", "Liste de contrÃƒÂ´le recherche de panne", "Lista de comprobaciÃƒÂ³n de fallos", "Fehlersuche-Checkliste" },
            new[] { @"\bFault Finding step result\b", "Fejlfindingstrin resultat", "Risultato passo ricerca guasti", "RÃ©sultat Ã©tape recherche de panne", "Resultado paso bÃƒÂºsqueda de fallos", "Fehlersuchschritt-Ergebnis" },
            new[] { @"\bShow Live\b", "Vis live", "Mostra live", "Afficher direct", "Mostrar en vivo", "Live anzeigen" },
            new[] { @"\bImport Actions\b", "Importer handlinger", "Importa azioni", "Importer actions", "Importar acciones", "Aktionen importieren" },
            new[] { @"\bClear \+ Re-read\b", "Ryd + lÃ¦s igen", "Cancella + rileggi", "Effacer + relire", "Borrar + releer", "LÃ¶schen + neu lesen" },
            new[] { @"\bConfirm OK\b", "BekrÃ¦ft OK", "Conferma OK", "Confirmer OK", "Confirmar OK", "OK bestÃ¤tigen" },
            new[] { @"\bNot OK\b", "Ikke OK", "Non OK", "Pas OK", "No OK", "Nicht OK" },
            new[] { @"\bNext\b", "NÃ¦ste", "Avanti", "Suivant", "Siguiente", "Weiter" },
            new[] { @"\bClose\b", "Luk", "Chiudi", "Fermer", "Cerrar", "SchlieÃƒÅ¸en" },
            new[] { @"\bName\b", "Navn", "Nome", "Nom", "Nombre", "Name" },
            new[] { @"\bLicense\b", "Licens", "Licenza", "Licence", "Licencia", "Lizenz" },
            new[] { @"\bRun\b", "KÃ¸r", "Esegui", "ExÃ©cuter", "Ejecutar", "AusfÃ¼hren" },
            new[] { @"\bAction\b", "Handling", "Azione", "Action", "AcciÃƒÂ³n", "Aktion" },
            new[] { @"\bResult\b", "Resultat", "Risultato", "RÃ©sultat", "Resultado", "Ergebnis" },
            new[] { @"\bStep\b", "Trin", "Passo", "Ãƒâ€°tape", "Paso", "Schritt" },
            new[] { @"\bGuide\b", "Guide", "Guida", "Guide", "GuÃƒÂ\u00ADa", "Leitfaden" },
            new[] { @"\bChecklist\b", "Tjekliste", "Checklist", "Liste de contrÃƒÂ´le", "Lista de comprobaciÃƒÂ³n", "Checkliste" }
        };

        /// <summary>
        /// Translates an English function title into the target language by
        /// replacing known terms in order, then cleans it up for display.
        /// English or unknown targets only get the display clean-up.
        /// </summary>
        private static string TranslateCanonicalEnglishFunctionToTarget(string raw, string targetCode)
        {
            // Quotes are trimmed between two whitespace trims, so a title like  "Fault Codes"
            // (quoted, with outer spaces) ends up as Fault Codes with nothing around it.
            string text = CleanText(raw).Trim().Trim('"', '\'').Trim();
            // A title that is blank after cleaning is returned as it is, which may be an empty
            // string, and skips both the term tables and the display tidy-up.
            if (string.IsNullOrWhiteSpace(text))
                return text;

            // A null or blank target counts as English. Codes are trimmed and lower-cased, so " DE
            // " and "de" pick the same language. Both a two-letter code and a three-letter code
            // are accepted for each language.
            string code = string.IsNullOrWhiteSpace(targetCode) ? "ing" : targetCode.Trim().ToLowerInvariant();
            // English titles are already in the source language, so they only get the display
            // tidy-up.
            if (code == "ing" || code == "en")
                return CleanFunctionDisplayTitle(text);

            // Japanese uses its own two-column table, { pattern, replacement }, so it cannot share
            // the column lookup used for the European languages.
            if (code == "ja" || code == "jpn")
            {
                // Each pass works on the output of the passes before it, so the order of the table
                // is part of its meaning. A phrase must come before any shorter entry that matches
                // part of it. Otherwise the shorter term is replaced first and the phrase can no
                // longer match. Matching ignores case, and \b keeps a term from matching inside a
                // longer word.
                foreach (string[] term in JapaneseFunctionTerms)
                    text = Regex.Replace(text, term[0], term[1], RegexOptions.IgnoreCase);
                // The Japanese branch returns here and never reaches the European loop below. Text
                // that no Japanese row matches stays in English, for example a word such as "Door"
                // that appears only inside longer phrases. It still gets the same display tidy-up
                // as every other language, so mixed Japanese and English output is formatted the
                // same way as a full translation.
                return CleanFunctionDisplayTitle(text);
            }

            // The column is the index into each EuropeanFunctionTerms row. Index 0 is always the
            // pattern, and 1 to 5 are Danish, Italian, French, Spanish and German in that order.
            // For example, "de" gives column 5.
            int column;
            // Any code not listed here, for example "pt", falls through to the final else and gets
            // only the tidy-up, the same as English.
            if (code == "dan" || code == "da")
                column = 1;
            else if (code == "ita" || code == "it")
                column = 2;
            else if (code == "fra" || code == "fr")
                column = 3;
            else if (code == "spa" || code == "es")
                column = 4;
            else if (code == "ted" || code == "de")
                column = 5;
            else
                return CleanFunctionDisplayTitle(text);

            // Entries are applied top to bottom, and each one runs on the text left by the earlier
            // ones. For "it", "Read Faults" becomes "Leggi guasti" because the whole phrase is
            // listed above "Faults". If the order were reversed, the result would be "Read
            // Guasti". Translated text is also seen by later patterns, so a translation that is
            // spelled like an English term further down can be replaced a second time. The
            // replacement strings go through Regex.Replace, so a '$' in one would be read as a
            // substitution token rather than a literal character.
            foreach (string[] term in EuropeanFunctionTerms)
                text = Regex.Replace(text, term[0], term[column], RegexOptions.IgnoreCase);
            // Every path that reaches this point ends with the same tidy-up, so translated and
            // untranslated titles are formatted the same way.
            return CleanFunctionDisplayTitle(text);
        }
    }
}
