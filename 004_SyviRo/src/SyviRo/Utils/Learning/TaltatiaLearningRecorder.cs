using System;
using System.Collections.Generic;
using System.Threading;

namespace SyviRo.Utils.Learning
{
    /// <summary>
    /// Globální záznamník kroků a událostí (learning). Nahrávání je ve výchozím stavu vypnuté a zapíná ho Start.
    /// Kroky bez času dostanou aktuální čas; pořadí kroků se při výdeji určuje podle času.
    /// </summary>
    public static class TaltatiaLearningRecorder
    {
        // Strop počtu čekajících změn polí mezi dvěma zaznamenanými kroky - pojistka proti růstu paměti
        // v dlouhé relaci.
        private const int MaxPendingFieldChanges = 50;

        [TaltatiaStaticRewriteAttribute("Stav nahrávání je jeden na běžícího klienta a čtou ho hooky ve více vrstvách.")]
        public static bool IsRecording { get; private set; }

        [TaltatiaStaticRewriteAttribute("Součást stavu nahrávání.")]
        public static DateTime? StartedAt { get; private set; }

        // Zda se zaznamenávají i kroky AI nástrojů. Ve výchozím stavu vypnuto.
        [TaltatiaStaticRewriteAttribute("Součást stavu nahrávání.")]
        public static bool RecordAiActions { get; private set; }

        // Kontext relace předaný při spuštění nahrávání.
        [TaltatiaStaticRewriteAttribute("Součást stavu nahrávání.")]
        public static IReadOnlyDictionary<string, string> SessionContext { get; private set; }

        /// <summary>
        /// Steps stay in the list after Stop, so this count holds until the next Start clears it.
        /// </summary>
        public static int RecordedCount
        {
            get { lock (SyncRoot) return Steps.Count; }
        }

        /// <summary>
        /// Zásuvka, kterou plní vrstva ViewModelu při startu MCP serveru - odsud na ni není vidět.
        /// </summary>
        [TaltatiaStaticRewriteAttribute("Zásuvka, kterou plní vrstva ViewModelu při startu MCP serveru - odsud na ni není vidět.")]
        public static ITaltatiaLearningResolver Resolver { get; set; }

        /// <summary>
        /// This is true only inside RunInAiScopeAsync, including code that runs after await within
        /// that scope.
        /// </summary>
        public static bool IsAiActing
        {
            get { return AiScopeDepth.Value > 0; }
        }

        public static async System.Threading.Tasks.Task<TResult> RunInAiScopeAsync<TResult>(Func<System.Threading.Tasks.Task<TResult>> action)
        {
            // A null action runs nothing and returns default(TResult).
            if (action == null)
            {
                return default;
            }

            // Nested scopes add up, so IsAiActing stays true until the outermost scope ends. The
            // finally block lowers the depth even when the action throws.
            var depth = AiScopeDepth;
            depth.Value = depth.Value + 1;
            try
            {
                return await action().ConfigureAwait(false);
            }
            finally
            {
                depth = AiScopeDepth;
                depth.Value = depth.Value - 1;
            }
        }

        // Stav je globální (jeden na běžícího klienta).
        public static void Start(IReadOnlyDictionary<string, string> sessionContext = null, bool recordAiActions = false)
        {
            // Start discards the steps and pending field changes left from any earlier recording,
            // even if they were never read.
            lock (SyncRoot)
            {
                Steps.Clear();
                PendingFieldChanges.Clear();
                SessionContext = sessionContext;
                RecordAiActions = recordAiActions;
                StartedAt = DateTime.Now;
                IsRecording = true;
            }
        }

        /// <summary>
        /// Returns the steps in time order but keeps them, so GetSteps still returns them after
        /// Stop. wasRecording is false when recording was already off.
        /// </summary>
        public static IReadOnlyList<TaltatiaLearningStep> Stop(out bool wasRecording)
        {
            lock (SyncRoot)
            {
                wasRecording = IsRecording;
                IsRecording = false;
                StartedAt = null;
                SessionContext = null;
                RecordAiActions = false;
                return GetOrderedSteps();
            }
        }

        public static TaltatiaLearningStep LastRecordedStep
        {
            get
            {
                lock (SyncRoot)
                {
                    // This is the last step added, which is not necessarily the latest by At.
                    return Steps.Count > 0 ? Steps[Steps.Count - 1] : null;
                }
            }
        }

        public static IReadOnlyList<TaltatiaLearningStep> GetSteps()
        {
            lock (SyncRoot)
            {
                return GetOrderedSteps();
            }
        }

        /// <summary>
        /// Doplní čas a zdroj kroku a vyřeší ho předem, aniž ho zaznamená.
        /// </summary>
        public static void Prepare(TaltatiaLearningStep step)
        {
            // Nothing is prepared while recording is off, or while an AI tool acts and
            // RecordAiActions is off.
            if (IsSkipped() || step == null)
            {
                return;
            }

            try
            {
                if (step.At == default(DateTime))
                {
                    step.At = DateTime.Now;
                }

                StampSource(step);
                Resolver?.Resolve(step);
                // This is set even when Resolver is null, so Record will not try to resolve the
                // step again. If Resolve throws, the flag stays false and Record retries.
                step.IsResolved = true;
            }
            catch (Exception)
            {
                // Nahrávání nesmí nikdy shodit aplikaci.
            }
        }

        /// <summary>
        /// Přidá změnu pole na serveru, která se připojí k příštímu zaznamenanému kroku.
        /// </summary>
        public static void AddServerFieldChange(string fieldName, string valueBefore, string valueAfter, bool isValueRedacted = false)
        {
            if (IsSkipped() || string.IsNullOrEmpty(fieldName))
            {
                return;
            }

            lock (SyncRoot)
            {
                PendingFieldChanges.Add(new TaltatiaLearningFieldChange
                {
                    FieldName = fieldName,
                    ValueBefore = isValueRedacted ? null : NormalizeValue(valueBefore),
                    ValueAfter = isValueRedacted ? null : NormalizeValue(valueAfter),
                    IsValueRedacted = isValueRedacted
                });

                // The oldest change is dropped first. With a cap of 50, adding the 51st change
                // removes the first one.
                while (PendingFieldChanges.Count > MaxPendingFieldChanges)
                {
                    PendingFieldChanges.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Zahodí čekající změny polí, aby se nepřipsaly k dalšímu zaznamenanému kroku.
        /// </summary>
        public static void ClearPendingFieldChanges()
        {
            lock (SyncRoot)
            {
                PendingFieldChanges.Clear();
            }
        }

        public static void Record(TaltatiaLearningStep step)
        {
            if (IsSkipped() || step == null)
            {
                return;
            }

            try
            {
                if (step.At == default(DateTime))
                {
                    step.At = DateTime.Now;
                }

                // Source is set before Resolve runs, so the resolver sees "user" or "ai" when the
                // caller left it empty.
                StampSource(step);
                // Normalizace: záznam neukládá prázdný řetězec - prázdnou hodnotu nese null.
                step.ValueBefore = NormalizeValue(step.ValueBefore);
                step.ValueAfter = NormalizeValue(step.ValueAfter);

                if (!step.IsResolved)
                {
                    Resolver?.Resolve(step);
                    step.IsResolved = true;
                }

                // Živý objekt se po vyřešení kroku už nedrží.
                step.SourceObject = null;

                // Values are normalised and the source object released before this check, so a
                // step dropped after Stop has already been changed.
                lock (SyncRoot)
                {
                    // Znovu pod zámkem - mezi kontrolou v IsSkipped a vložením mohlo proběhnout Stop.
                    if (!IsRecording)
                    {
                        return;
                    }

                    // Čekající změny polí se připojí k tomuto kroku.
                    if (PendingFieldChanges.Count > 0)
                    {
                        // The list is copied so that clearing the pending list leaves the step's
                        // list intact. With no pending changes, ChangedFields keeps whatever the
                        // caller set.
                        step.ChangedFields = new List<TaltatiaLearningFieldChange>(PendingFieldChanges);
                        PendingFieldChanges.Clear();
                    }

                    // Index is the insertion position. GetOrderedSteps renumbers it by time.
                    step.Index = Steps.Count;
                    Steps.Add(step);
                }
            }
            catch (Exception)
            {
                // Nahrávání nesmí nikdy shodit aplikaci.
            }
        }

        /// <summary>
        /// Reads the flags without the lock. Record therefore checks IsRecording again under
        /// SyncRoot.
        /// </summary>
        private static bool IsSkipped()
        {
            if (!IsRecording)
            {
                return true;
            }

            return IsAiActing && !RecordAiActions;
        }

        private static void StampSource(TaltatiaLearningStep step)
        {
            if (string.IsNullOrEmpty(step.Source))
            {
                step.Source = IsAiActing ? "ai" : "user";
            }
        }

        private static string NormalizeValue(string value)
        {
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>
        /// Callers must hold SyncRoot. List.Sort is not stable, so steps with equal At can come out
        /// in either order. Index is rewritten on the shared step objects, so it always reflects
        /// the latest read.
        /// </summary>
        private static IReadOnlyList<TaltatiaLearningStep> GetOrderedSteps()
        {
            var ordered = new List<TaltatiaLearningStep>(Steps);
            ordered.Sort((first, second) => first.At.CompareTo(second.At));
            for (var index = 0; index < ordered.Count; index++)
            {
                ordered[index].Index = index;
            }

            return ordered;
        }

        [TaltatiaStaticConstantOK]
        private static readonly object SyncRoot = new object();

        [TaltatiaStaticConstantOK]
        private static readonly List<TaltatiaLearningStep> Steps = new List<TaltatiaLearningStep>();

        [TaltatiaStaticConstantOK]
        private static readonly List<TaltatiaLearningFieldChange> PendingFieldChanges = new List<TaltatiaLearningFieldChange>();

        // ExecutionContext teče s asynchronním kódem (přes await), takže hloubka AI rozsahu platí
        // i v navazujících voláních.
        [TaltatiaStaticConstantOK]
        private static readonly AsyncLocal<int> AiScopeDepth = new AsyncLocal<int>();
    }
}
