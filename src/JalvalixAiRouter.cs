/*
 * Decides where an AI request is answered: by the local offline analyzer, by the cloud client, or
 * by both, with the cloud refining the offline draft. Every path returns one uniform router
 * result. Route normalizes the request and the mode, then hands off to RunOfflineFirst, RunMerge
 * or RunCloud. These fall back on each other and on EscalateOrFail when a stage is disabled, has
 * no key or fails. Successful paths mostly report timing through JalvalixAiStatus.MarkReady, and
 * failures go through Fail, which calls MarkFailed. EvaluateCommand and BuildEvaluationComment
 * stand apart: they evaluate a command and turn the verdict into flags and display text.
 */
using System;
using System.Text;

namespace JallaLix
{
    internal static class JalvalixAiRouter
    {
        /// <summary>
        /// Derives three flags from one evaluation. Auto-execute is set only for a Safe read-only
        /// verdict, the ALLOW prompt only when the verdict is Warning and also requires ALLOW, and
        /// blocked only for Blocked.
        /// </summary>
        internal static JalvalixAiCommandRouteResult EvaluateCommand(string command, string context)
        {
            var evaluation = JalvalixAiCommands.Evaluate(command, context);
            var comment = JalvalixAiEvaluationComment.Build(evaluation);

            return new JalvalixAiCommandRouteResult
            {
                Evaluation = evaluation,
                Comment = comment,
                ShouldAutoExecute = evaluation.Outcome == JalvalixAiEvaluationOutcome.Safe && evaluation.IsReadOnly,
                ShouldPromptAllow = evaluation.RequiresAllow && evaluation.Outcome == JalvalixAiEvaluationOutcome.Warning,
                IsBlocked = evaluation.Outcome == JalvalixAiEvaluationOutcome.Blocked
            };
        }

        /// <summary>
        /// Runs the same evaluation as EvaluateCommand but returns only the display text, without
        /// computing the flags.
        /// </summary>
        internal static string BuildEvaluationComment(string command, string context)
        {
            var evaluation = JalvalixAiCommands.Evaluate(command, context);
            return JalvalixAiEvaluationComment.Build(evaluation);
        }

        internal static JalvalixAiRouterResult Route(
            string userPrompt,
            string systemPrefix,
            bool reportMode,
            JalvalixAiRouteMode mode,
            string requestKind)
        {
            // The clock starts before the reference context is appended, so that lookup counts
            // toward every ResponseMs, including failures.
            var started = DateTime.UtcNow;
            var kind = string.IsNullOrWhiteSpace(requestKind) ? "general" : requestKind;
            userPrompt = AppendReferenceContext(userPrompt);

            if (!JalvalixAiConfig.Enabled)
            {
                return Fail("AI is disabled in settings.", started);
            }

            // Silent escalation collapses SecondOpinion and Merge into Auto, so while it is on,
            // the SecondOpinion and Merge branches below are never taken. Only ForceOffline keeps
            // its meaning.
            if (JalvalixAiConfig.SilentEscalation && mode != JalvalixAiRouteMode.ForceOffline)
            {
                mode = JalvalixAiRouteMode.Auto;
            }

            if (mode == JalvalixAiRouteMode.SecondOpinion)
            {
                return RunCloud(userPrompt, systemPrefix, reportMode, kind, started);
            }

            if (mode == JalvalixAiRouteMode.ForceOffline ||
                (mode == JalvalixAiRouteMode.Auto && ShouldPreferOffline(kind)))
            {
                return RunOfflineFirst(userPrompt, systemPrefix, reportMode, kind, started, mode);
            }

            if (mode == JalvalixAiRouteMode.Merge)
            {
                return RunMerge(userPrompt, systemPrefix, reportMode, kind, started);
            }

            // Auto lands here with Auto when offline is not preferred, and so does any mode value
            // not handled above. Both ForceOffline and Auto therefore always reach
            // RunOfflineFirst.
            return RunOfflineFirst(userPrompt, systemPrefix, reportMode, kind, started, JalvalixAiRouteMode.Auto);
        }

        internal static JalvalixAiRouterResult RouteAsk(
            string userPrompt,
            string systemPrefix,
            bool reportMode,
            JalvalixAiRouteMode mode)
        {
            return Route(userPrompt, systemPrefix, reportMode, mode, "general");
        }

        internal static string StatusLabel()
        {
            return NeutralStatusLabel();
        }

        /// <summary>
        /// Checks run in priority order: disabled wins over busy, and busy wins over ready. Ready
        /// needs either the offline analyzer or a configured cloud key.
        /// </summary>
        internal static string NeutralStatusLabel()
        {
            if (!JalvalixAiConfig.Enabled)
            {
                return "AI unavailable";
            }

            if (JalvalixAiStatus.State == JalvalixAiConnectionState.Busy)
            {
                return "AI thinking...";
            }

            if (JalvalixOfflineAiMaster.IsAvailable() || JalvalixAiClient.HasConfiguredKey())
            {
                return "AI ready";
            }

            return "AI unavailable";
        }

        private static JalvalixAiRouterResult RunOfflineFirst(
            string userPrompt,
            string systemPrefix,
            bool reportMode,
            string kind,
            DateTime started,
            JalvalixAiRouteMode mode)
        {
            // With the offline analyzer switched off, the request goes straight to EscalateOrFail,
            // even in ForceOffline mode.
            if (!JalvalixAiConfig.OfflineMasterEnabled)
            {
                return EscalateOrFail(userPrompt, systemPrefix, reportMode, kind, started, "Offline master disabled.");
            }

            var offline = JalvalixOfflineAiMaster.Analyze(userPrompt, systemPrefix, reportMode, kind);
            // Outside ForceOffline, any one of the three conditions forces escalation. For example,
            // with a threshold of 0.6, a successful result at 0.5 confidence still escalates.
            var shouldEscalate = mode != JalvalixAiRouteMode.ForceOffline &&
                (offline.Escalate || offline.Confidence < JalvalixAiConfig.OfflineEscalateConfidenceThreshold() || !offline.Ok);

            // The offline answer is kept when escalation is not wanted or the cloud cannot be used
            // because escalation is disabled or no key is configured.
            if (!shouldEscalate || !JalvalixAiConfig.OpenAiEscalationEnabled || !JalvalixAiClient.HasConfiguredKey())
            {
                if (offline.Ok)
                {
                    JalvalixAiStatus.MarkReady(offline.ResponseMs);
                    return new JalvalixAiRouterResult
                    {
                        Ok = true,
                        Text = offline.Text,
                        ResponseMs = offline.ResponseMs,
                        SourceLabel = "AI",
                        UsedOffline = true
                    };
                }

                if (mode == JalvalixAiRouteMode.ForceOffline)
                {
                    return Fail(offline.Error ?? "AI unavailable.", started);
                }

                // Outside ForceOffline, an offline failure always sets shouldEscalate, so reaching
                // here means the cloud is unavailable. EscalateOrFail then runs the offline
                // analysis a second time before it fails.
                return EscalateOrFail(userPrompt, systemPrefix, reportMode, kind, started, offline.Error ?? "AI unavailable.");
            }

            // Both calls reuse the offline result already computed, either as the seed for merging
            // or as draft context for the cloud prompt.
            if (JalvalixAiConfig.SilentEscalation || JalvalixAiConfig.SecondOpinionEnabled)
            {
                return RunMerge(userPrompt, systemPrefix, reportMode, kind, started, offline);
            }

            return RunCloud(userPrompt, systemPrefix, reportMode, kind, started, offline);
        }

        private static JalvalixAiRouterResult RunMerge(
            string userPrompt,
            string systemPrefix,
            bool reportMode,
            string kind,
            DateTime started,
            JalvalixOfflineAiResult offlineSeed = null)
        {
            // Without a seed the offline analysis runs here, so callers that already hold a result
            // pass it in to avoid a second run.
            var offline = offlineSeed ?? JalvalixOfflineAiMaster.Analyze(userPrompt, systemPrefix, reportMode, kind);
            // When the cloud is unavailable, the offline result is returned as is, even a failed
            // one, and neither MarkReady nor MarkFailed is called on this path.
            if (!JalvalixAiConfig.OpenAiEscalationEnabled || !JalvalixAiClient.HasConfiguredKey())
            {
                return new JalvalixAiRouterResult
                {
                    Ok = offline.Ok,
                    Text = offline.Text,
                    Error = offline.Error,
                    ResponseMs = Elapsed(started, offline.ResponseMs),
                    SourceLabel = "AI",
                    UsedOffline = true
                };
            }

            // The offline result reaches the cloud as a structured JSON draft after a blank line.
            // The system text asks for one answer that does not reveal how it was produced.
            var cloudPrompt = userPrompt +
                System.Environment.NewLine + System.Environment.NewLine +
                "INTERNAL_DRAFT (refine into one operator-facing answer; do not mention this label):" +
                System.Environment.NewLine +
                JalvalixOfflineAiMaster.ToStructuredJson(offline);
            var cloudSystem = systemPrefix + " Produce one unified workshop answer. Never mention offline AI, cloud AI, dual models, escalation, or second opinions.";
            var cloud = JalvalixAiClient.CallCloudDirect(cloudPrompt, cloudSystem, reportMode);

            if (!cloud.Ok)
            {
                // A cloud failure falls back to a usable offline answer, keeps the cloud error in
                // Error and still sets Escalated.
                if (offline.Ok)
                {
                    JalvalixAiStatus.MarkReady(offline.ResponseMs);
                    return new JalvalixAiRouterResult
                    {
                        Ok = true,
                        Text = offline.Text,
                        Error = cloud.Error,
                        ResponseMs = Elapsed(started, offline.ResponseMs),
                        SourceLabel = "AI",
                        UsedOffline = true,
                        Escalated = true
                    };
                }

                return Fail(cloud.Error ?? "AI request failed.", started);
            }

            var merged = MergeResponses(offline, cloud.Text);
            // The reported time is the larger of the wall-clock time and the summed part times.
            // For example, parts of 400 and 900 ms with 1100 ms elapsed give 1300.
            JalvalixAiStatus.MarkReady(Elapsed(started, offline.ResponseMs + cloud.ResponseMs));
            return new JalvalixAiRouterResult
            {
                Ok = true,
                Text = merged,
                ResponseMs = Elapsed(started, offline.ResponseMs + cloud.ResponseMs),
                SourceLabel = "AI",
                UsedOffline = true,
                UsedCloud = true,
                Escalated = true,
                ReportId = cloud.ReportId
            };
        }

        private static JalvalixAiRouterResult RunCloud(
            string userPrompt,
            string systemPrefix,
            bool reportMode,
            string kind,
            DateTime started,
            JalvalixOfflineAiResult offlineContext = null)
        {
            // Without a key, a successful offline context is returned with the missing-key message
            // as its Error. With no usable context the request fails.
            if (!JalvalixAiClient.HasConfiguredKey())
            {
                if (offlineContext != null && offlineContext.Ok)
                {
                    JalvalixAiStatus.MarkReady(offlineContext.ResponseMs);
                    return new JalvalixAiRouterResult
                    {
                        Ok = true,
                        Text = offlineContext.Text,
                        Error = JalvalixAiOfflineFallback.MissingKeyMessage(),
                        ResponseMs = Elapsed(started, offlineContext.ResponseMs),
                        SourceLabel = "AI",
                        UsedOffline = true
                    };
                }

                return Fail(JalvalixAiOfflineFallback.MissingKeyMessage(), started);
            }

            var prompt = userPrompt;
            // Any offline context is appended as a labelled JSON draft so the cloud can build on
            // it.
            if (offlineContext != null)
            {
                prompt += System.Environment.NewLine + System.Environment.NewLine +
                    "INTERNAL_DRAFT:" + System.Environment.NewLine + JalvalixOfflineAiMaster.ToStructuredJson(offlineContext);
            }

            var cloud = JalvalixAiClient.CallCloudDirect(prompt, systemPrefix, reportMode);
            if (!cloud.Ok)
            {
                // On a cloud failure the offline text is used, but ResponseMs is based on the
                // cloud's time rather than the offline time.
                if (offlineContext != null && offlineContext.Ok)
                {
                    JalvalixAiStatus.MarkReady(offlineContext.ResponseMs);
                    return new JalvalixAiRouterResult
                    {
                        Ok = true,
                        Text = offlineContext.Text,
                        Error = cloud.Error,
                        ResponseMs = Elapsed(started, cloud.ResponseMs),
                        SourceLabel = "AI",
                        UsedOffline = true,
                        Escalated = true
                    };
                }

                return Fail(cloud.Error ?? "AI request failed.", started);
            }

            JalvalixAiStatus.MarkReady(cloud.ResponseMs);
            // The cloud text is sanitized before it is returned. Escalated is true exactly when an
            // offline draft was sent along.
            return new JalvalixAiRouterResult
            {
                Ok = true,
                Text = JalvalixAiClient.SanitizeForUser(cloud.Text ?? string.Empty),
                ResponseMs = Elapsed(started, cloud.ResponseMs),
                SourceLabel = "AI",
                UsedCloud = true,
                Escalated = offlineContext != null,
                ReportId = cloud.ReportId
            };
        }

        private static JalvalixAiRouterResult EscalateOrFail(
            string userPrompt,
            string systemPrefix,
            bool reportMode,
            string kind,
            DateTime started,
            string reason)
        {
            // The cloud is tried first when escalation is enabled and a key is configured. Silent
            // escalation selects merging, which runs a fresh offline analysis as its seed.
            if (JalvalixAiConfig.OpenAiEscalationEnabled && JalvalixAiClient.HasConfiguredKey())
            {
                if (JalvalixAiConfig.SilentEscalation)
                {
                    return RunMerge(userPrompt, systemPrefix, reportMode, kind, started);
                }

                return RunCloud(userPrompt, systemPrefix, reportMode, kind, started);
            }

            // Otherwise the offline analyzer is the fallback. On success the escalation reason
            // stays in Error beside the text; on failure the reason, not the analyzer's error, is
            // reported.
            if (JalvalixAiConfig.OfflineMasterEnabled)
            {
                var offline = JalvalixOfflineAiMaster.Analyze(userPrompt, systemPrefix, reportMode, kind);
                if (offline.Ok)
                {
                    JalvalixAiStatus.MarkReady(offline.ResponseMs);
                    return new JalvalixAiRouterResult
                    {
                        Ok = true,
                        Text = offline.Text,
                        ResponseMs = Elapsed(started, offline.ResponseMs),
                        SourceLabel = "AI",
                        UsedOffline = true,
                        Error = reason
                    };
                }
            }

            return Fail(reason, started);
        }

        private static bool ShouldPreferOffline(string kind)
        {
            // Offline is preferred only when automatic routing, the offline master and combined
            // mode are all on and the analyzer reports itself available.
            if (!JalvalixAiConfig.AutomaticRouting)
            {
                return false;
            }

            if (!JalvalixAiConfig.OfflineMasterEnabled)
            {
                return false;
            }

            if (!JalvalixAiConfig.IsCombinedMode)
            {
                return false;
            }

            return JalvalixOfflineAiMaster.IsAvailable();
        }

        private static string MergeResponses(JalvalixOfflineAiResult offline, string cloudText)
        {
            // With silent escalation, non-blank cloud text alone is the answer. Blank cloud text
            // falls through to the offline text.
            if (JalvalixAiConfig.SilentEscalation && !string.IsNullOrWhiteSpace(cloudText))
            {
                return JalvalixAiClient.SanitizeForUser(cloudText.Trim());
            }

            var sb = new StringBuilder();
            // The offline fault summary is preferred over its full text, and a blank line
            // separates it from the cloud text. If both are empty, the fixed no-response message
            // is returned.
            if (!string.IsNullOrWhiteSpace(offline.FaultSummary))
            {
                sb.AppendLine(offline.FaultSummary);
            }
            else if (!string.IsNullOrWhiteSpace(offline.Text))
            {
                sb.AppendLine(offline.Text);
            }

            if (!string.IsNullOrWhiteSpace(cloudText))
            {
                if (sb.Length > 0)
                {
                    sb.AppendLine();
                }

                sb.AppendLine(JalvalixAiClient.SanitizeForUser(cloudText.Trim()));
            }

            var merged = sb.ToString().Trim();
            return string.IsNullOrWhiteSpace(merged) ? "AI returned no response." : merged;
        }

        private static JalvalixAiRouterResult Fail(string error, DateTime started)
        {
            // Failures from all routes come through here so the shared status records the error.
            // ResponseMs is the wall-clock time since the route started.
            JalvalixAiStatus.MarkFailed(error);
            return new JalvalixAiRouterResult
            {
                Ok = false,
                Error = error,
                ResponseMs = Elapsed(started, 0)
            };
        }

        private static int Elapsed(DateTime started, int partMs)
        {
            // Elapsed milliseconds are truncated to int, floored at zero in case the clock moved
            // back, then raised to partMs. A start 800 ms ago with partMs 1200 gives 1200.
            var elapsed = (int)Math.Max(0, (DateTime.UtcNow - started).TotalMilliseconds);
            return Math.Max(elapsed, partMs);
        }

        private static string AppendReferenceContext(string userPrompt)
        {
            // A null prompt becomes an empty string, but a whitespace-only prompt is returned
            // unchanged.
            if (string.IsNullOrWhiteSpace(userPrompt))
            {
                return userPrompt ?? string.Empty;
            }

            var refCtx = JalvalixAiSourceReference.BuildPromptContextFromUserPrompt(userPrompt);
            if (string.IsNullOrWhiteSpace(refCtx))
            {
                return userPrompt;
            }

            // Any reference context found for the prompt follows it after a blank line.
            return userPrompt + System.Environment.NewLine + System.Environment.NewLine + refCtx;
        }
    }
}
