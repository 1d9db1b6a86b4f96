/*
 * Helpers on the main form for AI live feedback, raw log files and localized UI text. Live
 * diagnostic analysis and automatic error reports share one pattern: a busy flag plus a UTC
 * timestamp throttle, context gathered on the calling thread, slow work on a thread-pool thread,
 * then BeginInvoke back to clear the flag and append a line to the raw TX/RX log box. Automatic
 * raw logs live in an AutoRaw folder; once their .log files together reach a size threshold they
 * are zipped, the copied sources deleted, and the cached path cleared so the next
 * EnsureAutoRawLogPath call starts a new file. The Text* methods and TranslateUiRuntimeText choose
 * wording from the selected UI language and fall back to English.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace JallaLix
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// Drops a call instead of queuing it when the assistant is off, an analysis is still
        /// pending or the last accepted one was under 25 seconds ago. The busy flag and timestamp
        /// are set and the prompt is built before the work item is queued, so the pool thread only
        /// reads the finished prompt string.
        /// </summary>
        private void QueueAiLiveDiagnosticsAnalysis(string reason)
        {
            try
            {
                if (!_aiLiveAssistantActive || _aiLiveDiagnosticBusy) return;
                // Example: a call 10 s after the last accepted one gives 10 < 25 and returns; at
                // 25 s or later it proceeds. The timestamp marks acceptance, not completion.
                if ((DateTime.UtcNow - _aiLastLiveDiagnosticUtc).TotalSeconds < 25) return;
                // Needs a configured online key, or else the offline master both enabled and
                // available; without either, nothing runs and the busy flag stays clear.
                if (!JalvalixAiClient.HasConfiguredKey() && !(JalvalixAiConfig.OfflineMasterEnabled && JalvalixOfflineAiMaster.IsAvailable())) return;
                _aiLiveDiagnosticBusy = true;
                _aiLastLiveDiagnosticUtc = DateTime.UtcNow;
                var snapshot = BuildAiContextSnapshot();
                var prompt = "LIVE REAL DIAGNOSTIC RESULT:" + Environment.NewLine + reason + Environment.NewLine + Environment.NewLine + snapshot;
                // The router call may block, so it runs off the UI thread; its only input is the
                // captured prompt.
                System.Threading.ThreadPool.QueueUserWorkItem(delegate(object state)
                {
                    string uiText;
                    try
                    {
                        var r = JalvalixAiRouter.Route(prompt,
                            JalvalixAiClient.DefaultSystemPrefix() + " Analyze the live real diagnostic result now. Give concise workshop next steps based only on visible TX/RX, faults, parameters, VIN, model and ECU context. Do not claim an ECU action succeeded without TX/RX evidence.",
                            false,
                            JalvalixAiRouteMode.Auto,
                            "live_diagnostics");
                        // Prefers the routed text, then the error, then a fixed message, so uiText
                        // is never null here.
                        uiText = r.Text ?? r.Error ?? "AI Live diagnostic analysis unavailable.";
                    }
                    catch (Exception ex)
                    {
                        // Even a thrown exception becomes display text, so the log always gets a
                        // result line.
                        uiText = JalvalixAiOfflineFallback.FromException(ex);
                    }
                    try
                    {
                        // The flag is cleared on the UI thread together with the display. If
                        // BeginInvoke throws, for example when the form handle is gone, the catch
                        // clears it instead so later analyses are not locked out.
                        BeginInvoke(new Action(delegate
                        {
                            _aiLiveDiagnosticBusy = false;
                            AppendAiLiveMessageToTxRxWindow("AI Live Diagnostic: " + ShortAiLiveText(uiText, 1800));
                        }));
                    }
                    catch
                    {
                        _aiLiveDiagnosticBusy = false;
                    }
                });
            }
            catch
            {
                // Any failure before queuing, such as while building the snapshot, leaves the flag
                // clear.
                _aiLiveDiagnosticBusy = false;
            }
        }

        /// <summary>
        /// Sanitizes and trims, then caps the length, with the cap never below 80. Example: max
        /// 1800 and a 2000-char text give the first 1797 chars plus "...", exactly 1800; max 50 is
        /// raised to 80.
        /// </summary>
        private static string ShortAiLiveText(string value, int max)
        {
            var t = JalvalixAiSanitize.ForUserDisplay(value ?? string.Empty).Trim();
            if (max < 80) max = 80;
            return t.Length <= max ? t : t.Substring(0, max - 3) + "...";
        }

        /// <summary>
        /// Maps a status text to a one-line hint with case-insensitive substring checks tested in
        /// order, so the first match wins; "timeout" beats "blocked" when both appear. Because
        /// these are plain substrings, short tokens such as rx or tx also match inside longer
        /// words. An empty string means no hint.
        /// </summary>
        private string BuildAiLiveSessionHint(string text, bool error)
        {
            var low = (text ?? string.Empty).ToLowerInvariant();
            if (error)
            {
                if (low.Contains("no reply") || low.Contains("timeout")) return "AI Live: no ECU reply detected. Check ignition, battery voltage, selected ECU, interface route and OBD/PIN cable. Error report is queued in background.";
                if (low.Contains("not confirmed")) return "AI Live: ECU init was not confirmed. Use Check VCI/SDconnect, verify model/ECU and adapter pinout, then retry. Error report is queued in background.";
                if (low.Contains("blocked")) return "AI Live: command blocked by safety/licensing/context. Open AI or press Ask AI on the selected function for the safe correction path.";
                return "AI Live: error detected. Session report is queued automatically; continue working, no waiting required.";
            }
            // Reply words are tested before tx/init, so a text with both "init" and "ready"
            // reports a response.
            if (low.Contains("rx") || low.Contains("response") || low.Contains("ready") || low.Contains("detected")) return "AI Live: ECU response detected. Session context updated for the next AI answer.";
            if (low.Contains("tx") || low.Contains("init")) return "AI Live: request sent. Watching TX/RX log for reply and next safe step.";
            return string.Empty;
        }

        /// <summary>
        /// Appends one timestamped message, wrapped at 170 chars per display line, to the raw log
        /// box. _aiSuppressLiveLog is true for the duration of the append and is reset in finally,
        /// even when appending throws.
        /// </summary>
        private void AppendAiLiveMessageToTxRxWindow(string message)
        {
            try
            {
                if (_rawLog == null || string.IsNullOrWhiteSpace(message)) return;
                _aiSuppressLiveLog = true;
                // Uses local time to the second; the message goes through ReleaseUiText before
                // wrapping.
                var line = DateTime.Now.ToString("HH:mm:ss") + "  " + ReleaseUiText(message);
                foreach (var wrapped in WrapLogDisplayLine(line, 170)) _rawLog.AppendText(wrapped + Environment.NewLine);
            }
            catch { }
            finally { _aiSuppressLiveLog = false; }
        }

        /// <summary>
        /// Same drop-not-queue pattern as the live analysis, but throttled to one per 60 seconds
        /// and without a key check. All fields are pulled from the data pack on the calling thread;
        /// the pool thread only uploads.
        /// </summary>
        private void QueueAiAutomaticErrorReport(string reason)
        {
            try
            {
                if (_aiAutoReportBusy) return;
                if ((DateTime.UtcNow - _aiLastAutoReportUtc).TotalSeconds < 60) return;
                _aiAutoReportBusy = true;
                _aiLastAutoReportUtc = DateTime.UtcNow;
                // The pack is read as key=value lines; a key it lacks gives an empty field, not an
                // error.
                var dataPack = BuildAiDiagnosticDataPack("upload", string.Empty);
                var model = AiPackValue(dataPack, "model");
                var ecu = AiPackValue(dataPack, "ecu");
                var vin = AiPackValue(dataPack, "vin");
                var faults = AiPackValue(dataPack, "faults");
                var parameters = AiPackValue(dataPack, "parameters");
                var txrx = AiPackValue(dataPack, "txrx");
                // The reason travels as an extra AutoErrorReason line at the end of the context
                // field.
                var context = AiPackValue(dataPack, "context") + Environment.NewLine + "AutoErrorReason=" + reason;
                System.Threading.ThreadPool.QueueUserWorkItem(delegate(object state)
                {
                    string msg = string.Empty;
                    try
                    {
                        var r = JalvalixReportUploader.UploadDiagnosticReport("auto-error", model, ecu, vin, faults, parameters, txrx, context);
                        msg = r.UserText ?? r.Error ?? "auto error report completed";
                    }
                    catch (Exception ex)
                    {
                        msg = "auto error report failed: " + ex.Message;
                    }
                    finally
                    {
                        // Completion is posted from finally, so the busy flag is cleared whether
                        // the upload returned or threw.
                        try
                        {
                            BeginInvoke(new Action(delegate
                            {
                                _aiAutoReportBusy = false;
                                AppendAiLiveMessageToTxRxWindow("AI Live: automatic error report finished - " + msg);
                            }));
                        }
                        catch
                        {
                            _aiAutoReportBusy = false;
                        }
                    }
                });
            }
            catch
            {
                _aiAutoReportBusy = false;
            }
        }

        /// <summary>
        /// Returns everything after the first '=' on the first line whose trimmed key equals key,
        /// ignoring case; the value itself is not trimmed. Lines without '=' or starting with '='
        /// are skipped. Example: "VIN = AB=1" with key "vin" returns " AB=1". A missing key or any
        /// exception gives an empty string.
        /// </summary>
        private static string AiPackValue(string pack, string key)
        {
            try
            {
                foreach (var line in (pack ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    if (string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase)) return line.Substring(eq + 1);
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Creates the current automatic raw log file on first use and caches its path; after
        /// rotation clears _autoRawLogPath, the next call makes a new one. Names come from the
        /// current vehicle and catalog ECU when set, otherwise from the combo text, with fallbacks
        /// for blanks. Returns an empty string on any failure, so callers must handle that.
        /// </summary>
        private string EnsureAutoRawLogPath()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_autoRawLogPath)) return _autoRawLogPath;
                var dir = GetAutoRawLogsDir();
                var model = SafeFilePart(_currentVehicle == null ? Convert.ToString(_modelCombo == null ? string.Empty : _modelCombo.Text) : _currentVehicle.name);
                var ecu = SafeFilePart(_currentCatalogEcu == null ? Convert.ToString(_ecuCombo == null ? string.Empty : _ecuCombo.Text) : DisplayEcuName(_currentCatalogEcu));
                if (string.IsNullOrWhiteSpace(model)) model = BrandContext.Current.DefaultModelFallbackName;
                if (string.IsNullOrWhiteSpace(ecu)) ecu = "ECU";
                // Name is prefix, local timestamp to the second, model and ECU, so names sort by
                // creation time.
                _autoRawLogPath = System.IO.Path.Combine(dir, "KSDx_raw_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + model + "_" + ecu + ".log");
                // Appending the header creates the file on disk.
                System.IO.File.AppendAllText(_autoRawLogPath, "SelsaNex SDx J2534 raw log" + Environment.NewLine + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine + Environment.NewLine);
                return _autoRawLogPath;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// A failed directory creation is ignored and the path is returned anyway; later file
        /// access then fails in its caller.
        /// </summary>
        private string GetAutoRawLogsDir()
        {
            var dir = System.IO.Path.Combine(GetInstallLogsDir(), "AutoRaw");
            try { System.IO.Directory.CreateDirectory(dir); } catch { }
            return dir;
        }

        /// <summary>
        /// Shows a marquee and status before archiving. Application.DoEvents lets them paint, since
        /// the zip work that follows runs on the same thread.
        /// </summary>
        private void BeginRawLogArchiveProgress()
        {
            try
            {
                if (_modeSwitchProgress != null)
                {
                    _modeSwitchProgress.Style = ProgressBarStyle.Marquee;
                    _modeSwitchProgress.MarqueeAnimationSpeed = 35;
                    _modeSwitchProgress.Visible = true;
                    _modeSwitchProgress.Refresh();
                }
                BeginTrafficIndicator("Archiving raw log");
                SetStatus("Archiving raw log...");
                Application.DoEvents();
            }
            catch { }
        }

        /// <summary>
        /// Hides the marquee and reports the outcome through the traffic indicator; errors here are
        /// swallowed so they cannot mask the archive result.
        /// </summary>
        private void EndRawLogArchiveProgress(bool ok)
        {
            try
            {
                EndTrafficIndicator(ok ? "Raw log archived" : "Raw log archive failed", ok);
                if (_modeSwitchProgress != null)
                {
                    _modeSwitchProgress.MarqueeAnimationSpeed = 0;
                    _modeSwitchProgress.Visible = false;
                    _modeSwitchProgress.Refresh();
                }
            }
            catch { }
        }

        /// <summary>
        /// Zips all top-level .log files in the AutoRaw folder once their total size reaches
        /// AutoRawLogArchiveThresholdBytes. currentLogPath only gates the call by existing; if it
        /// lies in this folder, it is archived and deleted with the rest.
        /// </summary>
        private void RotateAutoRawLogsIfNeeded(string currentLogPath)
        {
            try
            {
                // Guard against re-entry, for example from events processed during DoEvents while
                // a zip is in progress.
                if (_autoRawLogArchiving) return;
                if (string.IsNullOrWhiteSpace(currentLogPath) || !System.IO.File.Exists(currentLogPath)) return;
                var dir = GetAutoRawLogsDir();
                // Sorted by name, which is chronological for the timestamped names built by
                // EnsureAutoRawLogPath.
                var files = System.IO.Directory.GetFiles(dir, "*.log", System.IO.SearchOption.TopDirectoryOnly)
                    .Where(delegate(string p) { return !string.IsNullOrWhiteSpace(p) && System.IO.File.Exists(p); })
                    .OrderBy(delegate(string p) { return p; }, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (files.Count == 0) return;
                long size = 0;
                foreach (var f in files)
                {
                    // A file that cannot be measured counts as zero bytes rather than aborting the
                    // check.
                    try { size += new System.IO.FileInfo(f).Length; } catch { }
                }
                if (size < AutoRawLogArchiveThresholdBytes) return;

                _autoRawLogArchiving = true;
                BeginRawLogArchiveProgress();
                // CreateNew throws if a zip with the same second-resolution name exists; the outer
                // catch then reports failure and nothing is deleted.
                var zipPath = System.IO.Path.Combine(dir, "KSDx_raw_logs_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip");
                var archived = new System.Collections.Generic.List<string>();
                using (var output = new System.IO.FileStream(zipPath, System.IO.FileMode.CreateNew, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None))
                using (var archive = new System.IO.Compression.ZipArchive(output, System.IO.Compression.ZipArchiveMode.Create))
                {
                    foreach (var f in files)
                    {
                        try
                        {
                            if (!System.IO.File.Exists(f)) continue;
                            var entryName = System.IO.Path.GetFileName(f);
                            var entry = archive.CreateEntry(entryName, System.IO.Compression.CompressionLevel.Optimal);
                            // Sources open with FileShare.ReadWrite so a log still open for
                            // writing elsewhere can be read.
                            using (var dest = entry.Open())
                            using (var src = new System.IO.FileStream(f, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                            {
                                src.CopyTo(dest);
                            }
                            // Recorded only after its copy completes; a file that throws stays on
                            // disk.
                            archived.Add(f);
                        }
                        catch { }
                    }
                }
                // Deletion runs only after the archive is disposed, so every entry is flushed
                // before the source files go away. Only files copied in full are deleted.
                foreach (var f in archived)
                {
                    try { if (System.IO.File.Exists(f)) System.IO.File.Delete(f); } catch { }
                }
                // Forces EnsureAutoRawLogPath to start a new file, since the old one may just have
                // been deleted.
                _autoRawLogPath = null;
                SetStatus("Raw log archived: " + System.IO.Path.GetFileName(zipPath));
                EndRawLogArchiveProgress(true);
            }
            catch
            {
                EndRawLogArchiveProgress(false);
            }
            finally
            {
                _autoRawLogArchiving = false;
            }
        }

        /// <summary>
        /// Builds a suggested name from model and ECU, using the raw catalog ECU name. Example:
        /// model "A 1", ECU "B/C" become "A_1_B_C_Log_&lt;stamp&gt;.txt": invalid characters and
        /// spaces become underscores, then runs of underscores collapse to one.
        /// </summary>
        private string BuildRawLogDefaultFileName()
        {
            var model = _currentVehicle == null ? Convert.ToString(_modelCombo == null ? string.Empty : _modelCombo.Text) : _currentVehicle.name;
            var ecu = _currentCatalogEcu == null ? Convert.ToString(_ecuCombo == null ? string.Empty : _ecuCombo.Text) : _currentCatalogEcu.name;
            if (string.IsNullOrWhiteSpace(model)) model = BrandContext.Current.DefaultModelFallbackName;
            if (string.IsNullOrWhiteSpace(ecu)) ecu = "ECU";
            var fileName = model + "_" + ecu + "_Log_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt";
            foreach (var bad in System.IO.Path.GetInvalidFileNameChars()) fileName = fileName.Replace(bad, '_');
            fileName = fileName.Replace(' ', '_');
            while (fileName.Contains("__")) fileName = fileName.Replace("__", "_");
            return fileName;
        }

        /// <summary>
        /// Writes the whole raw log box text to the chosen file. Cancelling returns with no state
        /// change; on success the saved flag and path are recorded, and a write error is shown in a
        /// message box instead.
        /// </summary>
        private void SaveRawLogAs()
        {
            using (var dlg = new SaveFileDialog())
            {
                dlg.Title = TextSaveRawLogTitle();
                dlg.Filter = "Text log (*.txt)|*.txt|Log file (*.log)|*.log|All files (*.*)|*.*";
                dlg.FileName = BuildRawLogDefaultFileName();
                dlg.DefaultExt = "txt";
                dlg.AddExtension = true;
                dlg.OverwritePrompt = true;
                dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (dlg.ShowDialog() != DialogResult.OK) return;
                try
                {
                    System.IO.File.WriteAllText(dlg.FileName, _rawLog == null ? string.Empty : _rawLog.Text);
                    _rawLogSaved = true;
                    _savedRawLogPath = dlg.FileName;
                    SetStatus(TextRawLogSaved() + " " + dlg.FileName);
                    AppendLog("Log saved: " + dlg.FileName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, TextRawLogSaveFailed() + Environment.NewLine + ex.Message, TextSaveRawLogTitle(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void CleanupSessionLogOnExit()
        {
        }

        /// <summary>
        /// Each Text* helper compares the exact language name; anything unmatched falls back to
        /// English.
        /// </summary>
        private string TextClearLogTitle()
        {
            var lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Ryd log";
            if (lang == "Italiano") return "Cancella log";
            if (lang == "Français") return "Effacer log";
            if (lang == "Español") return "Borrar log";
            if (lang == "Deutsch") return "Log lÃ¶schen";
            if (IsJapaneseLanguageName(lang)) return "Ã£Æ’Â\u00ADÃ£â€šÂ°Ã¦Â¶Ë†Ã¥Å½Â»";
            return "Clear Log";
        }

        /// <summary>
        /// Title shared by the save dialog and its error box.
        /// </summary>
        private string TextSaveRawLogTitle()
        {
            var lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Gem log";
            if (lang == "Italiano") return "Salva log";
            if (lang == "Français") return "Enregistrer le log";
            if (lang == "Español") return "Guardar log";
            if (lang == "Deutsch") return "Log speichern";
            if (IsJapaneseLanguageName(lang)) return "Ã£Æ’Â\u00ADÃ£â€šÂ°Ã¤Â¿Â\u009DÃ¥Â\u00ADËœ";
            return "Save Log";
        }

        /// <summary>
        /// Prefix; the path is appended after a space by the caller.
        /// </summary>
        private string TextRawLogSaved()
        {
            var lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Log gemt:";
            if (lang == "Italiano") return "Log salvato:";
            if (lang == "Français") return "Log enregistrÃ© :";
            if (lang == "Español") return "Log guardado:";
            if (lang == "Deutsch") return "Log gespeichert:";
            if (IsJapaneseLanguageName(lang)) return "Ã£Æ’Â\u00ADÃ£â€šÂ°Ã£â€šâ€™Ã¤Â¿Â\u009DÃ¥Â\u00ADËœÃ£Â\u0081â€”Ã£Â\u0081Â¾Ã£Â\u0081â€”Ã£Â\u0081Å¸:";
            return "Log saved:";
        }

        /// <summary>
        /// Shown above the exception message in the error box.
        /// </summary>
        private string TextRawLogSaveFailed()
        {
            var lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Kunne ikke gemme log.";
            if (lang == "Italiano") return "Impossibile salvare il log.";
            if (lang == "Français") return "Impossible d'enregistrer le log.";
            if (lang == "Español") return "No se pudo guardar el log.";
            if (lang == "Deutsch") return "Log konnte nicht gespeichert werden.";
            if (IsJapaneseLanguageName(lang)) return "Ã£Æ’Â\u00ADÃ£â€šÂ°Ã£â€šâ€™Ã¤Â¿Â\u009DÃ¥Â\u00ADËœÃ£Â\u0081Â§Ã£Â\u0081Â\u008DÃ£Â\u0081Â¾Ã£Â\u0081â€ºÃ£â€šâ€œÃ£Â\u0081Â§Ã£Â\u0081â€”Ã£Â\u0081Å¸Ã£â‚¬â€š";
            return "Could not save Log.";
        }

        /// <summary>
        /// Order matters: empty text is returned as is, Japanese has its own path, and empty, "en"
        /// or "ing" codes leave the text untouched. Lines carrying TX/RX hex frames are never
        /// translated. Otherwise the manual function translation runs first, then whole-word regex
        /// substitutions on its result.
        /// </summary>
        private string TranslateUiRuntimeText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return text;
            var code = SelectedDisplayLanguageCode();
            if (string.Equals(code, "ja", StringComparison.OrdinalIgnoreCase)) return TranslateJapaneseUiRuntimeText(text);
            if (string.IsNullOrWhiteSpace(code) || code == "ing" || code == "en") return text;
            // Needs at least two hex bytes: "TX: 7E 0A" matches and is returned unchanged; "TX:
            // 7E" alone does not.
            if (System.Text.RegularExpressions.Regex.IsMatch(text, @"(?:^|\s)(TX|RX)\s*[:=]\s*[0-9A-Fa-f]{2}(?:\s+[0-9A-Fa-f]{2}){1,}", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return text;
            var manual = ManualFunctionTranslation(text, code);
            Func<string, string, string, string, string, string> pick = delegate(string da, string it, string fr, string es, string de)
            {
                // Any code other than the Danish, Italian, French or Spanish forms falls through
                // to the German column.
                switch (code.ToLowerInvariant()) { case "dan": case "da": return da; case "ita": case "it": return it; case "fra": case "fr": return fr; case "spa": case "es": return es; default: return de; }
            };
            Action<string, string> rep = delegate(string pattern, string replacement)
            {
                manual = System.Text.RegularExpressions.Regex.Replace(manual, pattern, replacement, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            };
            // Substitutions apply in sequence to the running result, case-insensitively; word
            // boundaries keep "required" from matching inside "requires" and vice versa.
            rep(@"\bshown\b", pick("vist", "mostrato", "affichÃ©", "mostrado", "angezeigt"));
            rep(@"\bopened\b", pick("Ã¥bnet", "aperto", "ouvert", "abierto", "geÃ¶ffnet"));
            rep(@"\bselected\b", pick("valgt", "selezionato", "sÃ©lectionnÃ©", "seleccionado", "ausgewÃ¤hlt"));
            rep(@"\bready\b", pick("klar", "pronto", "prÃªt", "listo", "bereit"));
            rep(@"\bloaded\b", pick("indlÃ¦st", "caricato", "chargÃ©", "cargado", "geladen"));
            rep(@"\bsaved\b", pick("gemt", "salvato", "enregistrÃ©", "guardado", "gespeichert"));
            rep(@"\bfailed\b", pick("mislykkedes", "fallito", "Ã©chouÃ©", "fallÃƒÂ³", "fehlgeschlagen"));
            rep(@"\bblocked\b", pick("blokeret", "bloccato", "bloquÃ©", "bloqueado", "blockiert"));
            rep(@"\brequires\b", pick("krÃ¦ver", "richiede", "nÃ©cessite", "requiere", "erfordert"));
            rep(@"\brequired\b", pick("pÃ¥krÃ¦vet", "richiesto", "requis", "requerido", "erforderlich"));
            rep(@"\blicense\b", pick("licens", "licenza", "licence", "licencia", "Lizenz"));
            rep(@"\bpage\b", pick("side", "pagina", "page", "pÃƒÂ¡gina", "Seite"));
            rep(@"\bdata\b", pick("data", "dati", "donnÃ©es", "datos", "Daten"));
            rep(@"\bavailable\b", pick("tilgÃ¦ngelig", "disponibile", "disponible", "disponible", "verfÃ¼gbar"));
            rep(@"\bconnected\b", pick("forbundet", "connesso", "connectÃ©", "conectado", "verbunden"));
            // None of the earlier single words occur inside this phrase, so it still matches at
            // this point.
            rep(@"\bConnect ECU first\b", pick("Forbind ECU fÃ¸rst", "Collega prima la ECU", "Connectez d'abord l'ECU", "Conecte primero la ECU", "ECU zuerst verbinden"));
            rep(@"\bClick\b", pick("Klik", "Clicca", "Cliquez", "Haga clic", "Klicken"));
            rep(@"\bcontinue\b", pick("fortsÃ¦t", "continua", "continuer", "continuar", "fortfahren"));
            rep(@"\bModel\b", pick("Model", "Modello", "ModÃ¨le", "Modelo", "Modell"));
            rep(@"\bVehicle\b", pick("KÃ¸retÃ¸j", "Veicolo", "VÃ©hicule", "VehÃƒÂ\u00ADculo", "Fahrzeug"));
            // The result passes through ReleaseUiText, as log messages do before display.
            return ReleaseUiText(manual);
        }
    }
}
