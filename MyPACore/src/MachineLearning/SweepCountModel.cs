/*
 * Learns from labelled mail examples and suggests an action, a category, and follow-up details for
 * a new item. Build passes each example to Accumulate, which adds weighted integer counts to
 * global, per-domain and per-sender tables keyed by 64-bit hashes, and to per-token content
 * tables; nothing is normalized while training. TryPredictAction, TryPredictCategory and
 * TryPredictFlagDetails read those tables. They smooth sender counts toward domain counts and
 * domain counts toward global ones, then tilt or blend the result with content evidence.
 * SaveAggregates and LoadAggregates round-trip the tables as JSON, while Correspondence has its
 * own save and load pair and stays empty until LoadCorrespondence runs or the property is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace MyPA.MachineLearning
{
    /// <summary>
    /// The count-based sweep suggester: a Naive-Bayes-style model over token
    /// counts. Training is pure accumulation of integer counts; prediction is
    /// additive scoring with smoothing toward the less sparse backoff level
    /// (global → sender domain → exact sender).
    ///
    /// Subject/body evidence is per-example binary presence: an example
    /// contributes at most one vote per DISTINCT token, regardless of how many
    /// times the token occurs.
    /// </summary>
    internal sealed class SweepCountModel
    {
        /// <summary>
        /// Starts at CurrentVersion. LoadAggregates rejects any file whose stored Version differs,
        /// so raising CurrentVersion discards every saved aggregates file.
        /// </summary>
        public int Version { get; set; } = CurrentVersion;
        /// <summary>
        /// Weighted count per action over all accepted examples. Accumulate folds Hold into Archive
        /// first, so it never writes a Hold key here or in SenderAction and DomainAction.
        /// </summary>
        public Dictionary<SweepAction, int> ActionTotals { get; set; } = new Dictionary<SweepAction, int>();
        /// <summary>
        /// Keyed by the hash of the sender address. An entry is created only when that hash is
        /// nonzero.
        /// </summary>
        public Dictionary<ulong, Dictionary<SweepAction, int>> SenderAction { get; set; } = new Dictionary<ulong, Dictionary<SweepAction, int>>();
        /// <summary>
        /// Keyed by DomainHash, which returns 0 for generic domains. Those examples never reach
        /// this table and still count toward ActionTotals.
        /// </summary>
        public Dictionary<ulong, Dictionary<SweepAction, int>> DomainAction { get; set; } = new Dictionary<ulong, Dictionary<SweepAction, int>>();

        // Content keyword counts per action group: index 0 = attend (Flag/Hold),
        // index 1 = discard (Delete/Archive).
        public Dictionary<int, int[]> ContentActionSubject { get; set; } = new Dictionary<int, int[]>();
        /// <summary>
        /// Same layout as the subject table: token hash to int[2], where slot 0 holds attend weight
        /// and slot 1 holds discard weight.
        /// </summary>
        public Dictionary<int, int[]> ContentActionBody { get; set; } = new Dictionary<int, int[]>();
        /// <summary>
        /// Each voting example adds (distinct tokens in the field) × weight to its group's total.
        /// FieldActionLogOdds uses these totals as the Naive Bayes denominators.
        /// </summary>
        public int SubjectAttendTokenTotal { get; set; }
        public int SubjectDiscardTokenTotal { get; set; }
        public int BodyAttendTokenTotal { get; set; }
        public int BodyDiscardTokenTotal { get; set; }
        /// <summary>
        /// Weighted count of attend and discard examples that had at least one subject or body
        /// token. Their log ratio is the content prior, and content scoring returns nothing while
        /// either one is zero.
        /// </summary>
        public int ContentAttendDocs { get; set; }
        public int ContentDiscardDocs { get; set; }

        // Category (like Travel): per account kind, with a global total used as
        // the prior for content scoring.
        public Dictionary<SweepAccountKind, Dictionary<string, int>> CategoryTotals { get; set; } = new Dictionary<SweepAccountKind, Dictionary<string, int>>();
        /// <summary>
        /// Account kind, then sender hash, then category name, mapping to a weighted count. Filled
        /// only when the example's store resolves to an account kind.
        /// </summary>
        public Dictionary<SweepAccountKind, Dictionary<ulong, Dictionary<string, int>>> SenderCategory { get; set; } = new Dictionary<SweepAccountKind, Dictionary<ulong, Dictionary<string, int>>>();
        public Dictionary<SweepAccountKind, Dictionary<ulong, Dictionary<string, int>>> DomainCategory { get; set; } = new Dictionary<SweepAccountKind, Dictionary<ulong, Dictionary<string, int>>>();
        /// <summary>
        /// Counts the category of every labelled example, including those whose account kind did
        /// not resolve. ContentCategoryDistribution uses it as the class prior for every account
        /// kind.
        /// </summary>
        public Dictionary<string, int> GlobalCategoryTotals { get; set; } = new Dictionary<string, int>();
        /// <summary>
        /// Token hash to category to weighted count. The inner dictionaries are created with a
        /// case-insensitive comparer.
        /// </summary>
        public Dictionary<int, Dictionary<string, int>> ContentCategorySubject { get; set; } = new Dictionary<int, Dictionary<string, int>>();
        public Dictionary<int, Dictionary<string, int>> ContentCategoryBody { get; set; } = new Dictionary<int, Dictionary<string, int>>();
        /// <summary>
        /// Per-category sum of the token counts in the matching table. Each distinct token adds the
        /// example's weight, and the result is the per-label denominator in FieldCategoryLogProb.
        /// </summary>
        public Dictionary<string, int> ContentCategorySubjectTokenTotal { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, int> ContentCategoryBodyTokenTotal { get; set; } = new Dictionary<string, int>();

        /// <summary>
        /// Weighted sums over Flag examples only. TryPredictFlagDetails refuses to predict while
        /// GlobalFlag.Count is zero.
        /// </summary>
        public FlagStats GlobalFlag { get; set; } = new FlagStats();
        public Dictionary<ulong, FlagStats> SenderFlag { get; set; } = new Dictionary<ulong, FlagStats>();
        public Dictionary<ulong, FlagStats> DomainFlag { get; set; } = new Dictionary<ulong, FlagStats>();
        // Schedule targets are stored by their SweepScheduleTarget names.
        public Dictionary<string, int> GlobalSchedule { get; set; } = new Dictionary<string, int>();
        public Dictionary<ulong, Dictionary<string, int>> SenderSchedule { get; set; } = new Dictionary<ulong, Dictionary<string, int>>();
        public Dictionary<ulong, Dictionary<string, int>> DomainSchedule { get; set; } = new Dictionary<ulong, Dictionary<string, int>>();

        // Hashed sender address or domain -> correspondence count. Not part of the
        // aggregates file; saved and loaded separately.
        [JsonIgnore]
        public Dictionary<ulong, int> Correspondence { get; set; } = new Dictionary<ulong, int>();

        /// <summary>
        /// ExampleCount rises by one per accepted example, whatever its weight. DistinctActionCount
        /// is set only by Build, after Hold has been folded into Archive. Both come back from JSON
        /// on load.
        /// </summary>
        public int ExampleCount { get; set; }
        public int DistinctActionCount { get; set; }
        [JsonIgnore]
        public bool IsReady => ExampleCount >= MinExamplesReady && DistinctActionCount >= MinDistinctActionsReady;

        private const int CurrentVersion = 2;
        /// <summary>
        /// Fixed candidate set. GlobalActionDistribution and Smooth always emit exactly these six
        /// keys, and the set's length sets the 1/6 uniform baseline used in the confidence formula.
        /// </summary>
        private static readonly SweepAction[] ActionSet =
        {
            SweepAction.Delete,
            SweepAction.Archive,
            SweepAction.Flag,
            SweepAction.Hold,
            SweepAction.Leave,
            SweepAction.Complete
        };

        // Hierarchical-smoothing strength toward the backoff level (sender →
        // domain → global), and the evidence at which the confidence fully
        // trusts the smoothed estimate over a uniform guess.
        private const double BackoffKappa = 5;
        /// <summary>
        /// With EvidenceSaturation 20, trust = min(1, evidence/20), so 10 units of evidence give
        /// trust 0.5. ContentTiltWeight scales content log-odds in the attend/discard blend. The
        /// clamp bounds those log-odds to ±8, and the evidence cap limits content weight to 8.
        /// </summary>
        private const double EvidenceSaturation = 20;
        private const double ContentTiltWeight = 0.6;
        private const double ContentLogOddsClamp = 8;
        private const double ContentEvidenceCap = 8;

        /// <summary>
        /// The correspondence boost rises linearly and reaches its full strength of 1.2 at 5
        /// recorded correspondences. Higher counts add nothing more.
        /// </summary>
        private const double CorrespondenceSaturation = 5;
        private const double CorrespondenceGamma = 1.2;

        /// <summary>
        /// Add-one smoothing per token for both content models. It keeps unseen (token, class)
        /// pairs from producing log(0).
        /// </summary>
        private const double NbAlpha = 1;
        private const float CategoryConfidenceThreshold = 0.25f;
        /// <summary>
        /// A category is accepted only if its final probability is at least 0.45 and exceeds its
        /// account-kind baseline by at least 0.15.
        /// </summary>
        private const double MinCategoryConfidence = 0.45;
        private const double MinCategoryLift = 0.15;
        /// <summary>
        /// Caps on the weights used in BlendCategoryDistributions: reputation evidence stops
        /// counting above 20 units and content matches above 10.
        /// </summary>
        private const double CategoryRepEvidenceCap = 20;
        private const double CategoryContentEvidenceCap = 10;
        /// <summary>
        /// Body evidence counts at 0.3 of subject evidence, both in the log-odds sums and in
        /// contentEvidence.
        /// </summary>
        private const double SubjectContentWeight = 1;
        private const double BodyContentWeight = 0.3;
        /// <summary>
        /// Only body contributions are cut to the 15 strongest by absolute value. Subject tokens
        /// are always summed in full.
        /// </summary>
        private const int ContentTopK = 15;
        /// <summary>
        /// Caps on the number of distinct tokens per field, applied in DistinctTokensOf as tokens
        /// arrive.
        /// </summary>
        private const int MaxSubjectTokens = 64;
        private const int MaxBodyTokens = 200;
        private const int MinExamplesReady = 15;
        private const int MinDistinctActionsReady = 2;
        /// <summary>
        /// Flag durations are clamped into 0..480 minutes before being summed, so no single example
        /// can skew the means beyond that range.
        /// </summary>
        private const double DurationMin = 0;
        private const double DurationMax = 480;

        /// <summary>
        /// A null sequence is treated as empty, and null examples or examples with action None are
        /// skipped. The distinctActions set is shared across all Accumulate calls so it can be
        /// counted once at the end.
        /// </summary>
        public static SweepCountModel Build(IEnumerable<SweepLearningExample> examples, MyPACore.Properties.Settings settings)
        {
            var model = new SweepCountModel();
            var distinctActions = new HashSet<SweepAction>();
            foreach (SweepLearningExample example in examples ?? Enumerable.Empty<SweepLearningExample>())
            {
                if (example != null && example.Action != SweepAction.None)
                {
                    model.Accumulate(example, settings, distinctActions);
                }
            }
            // Because Hold is folded into Archive, a history of only Hold and Archive decisions
            // counts as one distinct action and keeps IsReady false.
            model.DistinctActionCount = distinctActions.Count;
            return model;
        }

        /// <summary>
        /// Adds one example to every table it qualifies for. Action counts always get updated.
        /// Content tables are updated only for Delete, Archive and Flag. Category tables are
        /// updated only when Category is set, and flag and schedule stats only for Flag.
        /// </summary>
        private void Accumulate(SweepLearningExample example, MyPACore.Properties.Settings settings, HashSet<SweepAction> distinctActions)
        {
            SweepAction action = example.Action;
            // From here on every table, distinctActions and ContentGroup see Archive in place of
            // Hold. As a result, content group 0 is reached only through Flag.
            if (action == SweepAction.Hold)
            {
                action = SweepAction.Archive;
            }
            distinctActions.Add(action);
            // ExampleCount is unweighted, while every table below is incremented by weight.
            ExampleCount++;

            // weight is 1 or 2, as decided by SourceWeight.
            int weight = SourceWeight(example.LabelSource);
            Increment(ActionTotals, action, weight);

            ulong senderHash = SweepFrequencyHasher.Hash(example.SenderAddress);
            ulong domainHash = DomainHash(example.SenderDomain);
            // A zero hash is treated as "no key". The example then contributes to global tables
            // but creates no sender or domain entry.
            if (senderHash != 0UL)
            {
                IncrementNested(SenderAction, senderHash, action, weight);
            }
            if (domainHash != 0UL)
            {
                IncrementNested(DomainAction, domainHash, action, weight);
            }

            // Both lists hold distinct hashes, so a word repeated ten times still votes once.
            List<int> subjectTokens = SubjectTokens(example.Subject);
            List<int> bodyTokens = BodyTokens(example.Body);
            int group = ContentGroup(action);
            // An example with no tokens in either field leaves the document and token totals
            // unchanged, so those totals match the token tables. Example: a weight-2 Flag with 3
            // subject and 10 body tokens adds 2 to ContentAttendDocs, 6 to
            // SubjectAttendTokenTotal, 20 to BodyAttendTokenTotal, and 2 to slot 0 of each of the
            // 13 tokens.
            if (group >= 0 && (subjectTokens.Count > 0 || bodyTokens.Count > 0))
            {
                if (group == 0)
                {
                    ContentAttendDocs += weight;
                    SubjectAttendTokenTotal += subjectTokens.Count * weight;
                    BodyAttendTokenTotal += bodyTokens.Count * weight;
                }
                else
                {
                    ContentDiscardDocs += weight;
                    SubjectDiscardTokenTotal += subjectTokens.Count * weight;
                    BodyDiscardTokenTotal += bodyTokens.Count * weight;
                }
                AccumulateContentAction(ContentActionSubject, subjectTokens, group, weight);
                AccumulateContentAction(ContentActionBody, bodyTokens, group, weight);
            }

            // GlobalCategoryTotals and the content-category tables are updated for every labelled
            // example. The per-account totals and the sender and domain tables need a resolved
            // account kind.
            if (!string.IsNullOrEmpty(example.Category))
            {
                Increment(GlobalCategoryTotals, example.Category, weight);
                SweepAccountKind accountKind;
                if (SweepAccountHelper.TryResolveAccountKind(example.StoreId, settings, out accountKind))
                {
                    Increment(GetOrAdd<SweepAccountKind, string>(CategoryTotals, accountKind), example.Category, weight);
                    if (senderHash != 0UL)
                    {
                        IncrementNested(GetOrAdd(SenderCategory, accountKind), senderHash, example.Category, weight);
                    }
                    if (domainHash != 0UL)
                    {
                        IncrementNested(GetOrAdd(DomainCategory, accountKind), domainHash, example.Category, weight);
                    }
                }
                AccumulateContentCategory(ContentCategorySubject, ContentCategorySubjectTokenTotal, subjectTokens, example.Category, weight);
                AccumulateContentCategory(ContentCategoryBody, ContentCategoryBodyTokenTotal, bodyTokens, example.Category, weight);
            }

            // Only Flag examples feed schedule and flag statistics, which TryPredictFlagDetails
            // reads.
            if (action == SweepAction.Flag)
            {
                // EnsureScheduleTarget runs before ScheduleTarget is read. A target of None
                // records no schedule count, but duration, priority and intensity are still
                // accumulated below.
                example.EnsureScheduleTarget();
                string scheduleLabel = example.ScheduleTarget.ToString();
                if (example.ScheduleTarget != SweepScheduleTarget.None)
                {
                    Increment(GlobalSchedule, scheduleLabel, weight);
                    if (senderHash != 0UL)
                    {
                        IncrementNested(SenderSchedule, senderHash, scheduleLabel, weight);
                    }
                    if (domainHash != 0UL)
                    {
                        IncrementNested(DomainSchedule, domainHash, scheduleLabel, weight);
                    }
                }
                // Example: 600 becomes 480, −5 becomes 0, and NaN or infinity become 0 through
                // Clamp.
                double duration = Clamp(example.DurationMinutes, DurationMin, DurationMax);
                AccumulateFlag(GlobalFlag, duration, example.Priority, example.Intensity, weight);
                if (senderHash != 0UL)
                {
                    AccumulateFlag(GetOrAddFlag(SenderFlag, senderHash), duration, example.Priority, example.Intensity, weight);
                }
                if (domainHash != 0UL)
                {
                    AccumulateFlag(GetOrAddFlag(DomainFlag, domainHash), duration, example.Priority, example.Intensity, weight);
                }
            }
        }

        // Explicit decisions count double; archive-mined labels (the archive seed's derived
        // Flag and Archive labels among them) count once.
        private static int SourceWeight(SweepLabelSource source)
        {
            // The three listed sources weigh 1. Any other value, including one added to the enum
            // later, falls into the weight-2 branch.
            return source == SweepLabelSource.ArchiveMined || source == SweepLabelSource.DerivedArchiveHeuristic || source == SweepLabelSource.DerivedFlag ? 1 : 2;
        }

        private static ulong DomainHash(string domain)
        {
            // Generic domains map to 0, which Accumulate and CorrespondenceCount treat as "no
            // domain". Prediction lookups under key 0 then find no entry written by Accumulate.
            return SweepGenericDomains.IsGeneric(domain) ? 0UL : SweepFrequencyHasher.Hash(domain);
        }

        /// <summary>
        /// The token list is already distinct, so each token's slot grows by exactly weight per
        /// example. The two-slot array is created on first sight of a token.
        /// </summary>
        private static void AccumulateContentAction(Dictionary<int, int[]> table, List<int> tokens, int group, int weight)
        {
            foreach (int token in tokens)
            {
                int[] counts;
                if (!table.TryGetValue(token, out counts))
                {
                    counts = new int[2];
                    table[token] = counts;
                }
                counts[group] += weight;
            }
        }

        /// <summary>
        /// The per-token count and the per-category total grow together. tokenTotals[c] therefore
        /// always equals the sum of table[token][c] over all tokens, which FieldCategoryLogProb
        /// relies on as its denominator.
        /// </summary>
        private static void AccumulateContentCategory(Dictionary<int, Dictionary<string, int>> table, Dictionary<string, int> tokenTotals, List<int> tokens, string category, int weight)
        {
            foreach (int token in tokens)
            {
                Dictionary<string, int> counts;
                if (!table.TryGetValue(token, out counts))
                {
                    counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    table[token] = counts;
                }
                Increment(counts, category, weight);
                Increment(tokenTotals, category, weight);
            }
        }

        /// <summary>
        /// Sums are weighted, so dividing a sum by Count later gives a weighted mean.
        /// </summary>
        private static void AccumulateFlag(FlagStats stats, double duration, int priority, int intensity, int weight)
        {
            stats.Count += weight;
            stats.DurationSum += duration * weight;
            stats.PrioritySum += priority * weight;
            stats.IntensitySum += intensity * weight;
        }

        /// <summary>
        /// Returns false, with None and zero outputs, when the model is not ready, the example is
        /// null, or there is no sender, domain, content or correspondence evidence.
        /// senderEvidenceOut and senderFlagShare are filled from sender counts before the evidence
        /// check.
        /// </summary>
        public bool TryPredictAction(SweepLearningExample example, out Dictionary<SweepAction, double> distribution, out SweepAction action, out float confidence, out int senderEvidenceOut, out float senderFlagShare)
        {
            distribution = null;
            action = SweepAction.None;
            confidence = 0f;
            senderEvidenceOut = 0;
            senderFlagShare = 0f;
            if (!IsReady || example == null)
            {
                return false;
            }

            ulong senderHash = SweepFrequencyHasher.Hash(example.SenderAddress);
            ulong domainHash = DomainHash(example.SenderDomain);
            Dictionary<SweepAction, double> global = GlobalActionDistribution();
            Dictionary<SweepAction, int> senderCounts;
            // A missing key leaves the counts null, and Sum and Smooth treat null as zero counts.
            SenderAction.TryGetValue(senderHash, out senderCounts);
            Dictionary<SweepAction, int> domainCounts;
            DomainAction.TryGetValue(domainHash, out domainCounts);
            int senderEvidence = Sum(senderCounts);
            int domainEvidence = Sum(domainCounts);
            senderEvidenceOut = senderEvidence;

            // The Flag share of the sender's weighted history. Example: three weight-2 flags (6)
            // out of 10 weighted decisions gives 0.6.
            if (senderEvidence > 0 && senderCounts != null)
            {
                int flagCount;
                int flags = senderCounts.TryGetValue(SweepAction.Flag, out flagCount) ? flagCount : 0;
                senderFlagShare = (float)flags / senderEvidence;
            }

            // Two-level backoff. Example: global Delete 0.3 and no domain counts leave domainDist
            // Delete at 0.3. Sender counts Delete 4 and Archive 1 (total 5) then give Delete (4 +
            // 5×0.3)/(5 + 5) = 0.55. Each level still sums to 1.
            Dictionary<SweepAction, double> domainDist = Smooth(domainCounts, global, BackoffKappa);
            Dictionary<SweepAction, double> dist = Smooth(senderCounts, domainDist, BackoffKappa);

            List<int> subjectTokens = SubjectTokens(example.Subject);
            List<int> bodyTokens = BodyTokens(example.Body);
            int informativeTokens;
            double contentEvidence;
            double contentLogOdds = ContentActionLogOdds(subjectTokens, bodyTokens, out informativeTokens, out contentEvidence);
            int correspondence = CorrespondenceCount(example);

            // No evidence means no prediction. The global prior alone is never returned as a
            // suggestion.
            if (senderEvidence == 0 && domainEvidence == 0 && informativeTokens == 0 && correspondence == 0)
            {
                return false;
            }

            // Moves mass between the attend pair (Flag and Hold) and the discard pair (Delete and
            // Archive), keeping the pair total and each pair's internal ratio. Leave and Complete
            // are untouched. The split is an evidence-weighted average of reputation and content
            // log-odds passed through a sigmoid.
            if (informativeTokens > 0)
            {
                double attendMass = dist[SweepAction.Flag] + dist[SweepAction.Hold];
                double discardMass = dist[SweepAction.Delete] + dist[SweepAction.Archive];
                double groupMass = attendMass + discardMass;
                // Both masses must be positive, because a log of zero mass would be negative
                // infinity.
                if (attendMass > 0 && discardMass > 0 && groupMass > 0)
                {
                    double reputationLogOdds = Math.Log(attendMass) - Math.Log(discardMass);
                    double reputationWeight = senderEvidence + domainEvidence;
                    double contentWeight = Math.Min(contentEvidence, ContentEvidenceCap);
                    double totalWeight = reputationWeight + contentWeight;
                    if (totalWeight > 0)
                    {
                        // Example: reputation weight 10 with masses 0.2 and 0.6 gives log-odds ≈
                        // −1.10. Content weight 4 with log-odds 3 gives (−11.0 + 4×0.6×3)/14 ≈
                        // −0.27, so attendShare ≈ 0.43. A group mass of 0.8 splits into ≈0.35
                        // attend and ≈0.45 discard.
                        double attendShare = Sigmoid((reputationWeight * reputationLogOdds + contentWeight * ContentTiltWeight * contentLogOdds) / totalWeight);
                        RescaleGroup(dist, SweepAction.Flag, SweepAction.Hold, attendMass, groupMass * attendShare);
                        RescaleGroup(dist, SweepAction.Delete, SweepAction.Archive, discardMass, groupMass * (1 - attendShare));
                    }
                }
            }

            // Example: 3 correspondences give boost = 0.6×1.2 = 0.72. Delete is multiplied by
            // ≈0.49, Leave by ≈1.43, Hold by ≈1.24 and Flag by ≈1.16, while Archive and Complete
            // are unchanged. Normalize then restores a sum of 1.
            if (correspondence > 0)
            {
                double boost = Math.Min(1, correspondence / CorrespondenceSaturation) * CorrespondenceGamma;
                Multiply(dist, SweepAction.Delete, Math.Exp(-boost));
                Multiply(dist, SweepAction.Leave, Math.Exp(boost * 0.5));
                Multiply(dist, SweepAction.Hold, Math.Exp(boost * 0.3));
                Multiply(dist, SweepAction.Flag, Math.Exp(boost * 0.2));
            }

            Normalize(dist);
            List<KeyValuePair<SweepAction, double>> ranked = dist.OrderByDescending(p => p.Value).ToList();
            action = ranked[0].Key;
            double top = ranked[0].Value;
            double second = ranked.Count > 1 ? ranked[1].Value : 0;
            double margin = Math.Max(0, top - second);
            // Adds weighted sender and domain counts, matched token count and correspondence count
            // into one evidence figure for trust.
            double evidence = senderEvidence + domainEvidence + informativeTokens + correspondence;
            double trust = Math.Min(1, evidence / EvidenceSaturation);
            double uniform = 1.0 / ActionSet.Length;
            // Blends the top probability with the uniform 1/6 by trust, then adds a quarter of the
            // margin. Example: top 0.5, second 0.2 and trust 0.5 give 0.5×0.5 + 0.167×0.5 ≈ 0.333,
            // plus 0.25×0.3×0.5 = 0.0375, for ≈0.371, clamped to [0, 1].
            confidence = (float)(top * trust + uniform * (1 - trust));
            confidence = (float)Math.Max(0, Math.Min(1, confidence + 0.25 * margin * trust));
            distribution = dist;
            return true;
        }

        /// <summary>
        /// Add-one over ActionSet. Example: Delete 10 and Archive 4 give a denominator of 14 + 6 =
        /// 20, so Delete 0.55, Archive 0.25 and each other action 0.05. Normalize changes nothing
        /// unless ActionTotals holds keys outside ActionSet.
        /// </summary>
        private Dictionary<SweepAction, double> GlobalActionDistribution()
        {
            var dist = new Dictionary<SweepAction, double>();
            int total = 0;
            foreach (int count in ActionTotals.Values)
            {
                total += count;
            }
            double denominator = total + ActionSet.Length;
            foreach (SweepAction candidate in ActionSet)
            {
                int value;
                int count = ActionTotals.TryGetValue(candidate, out value) ? value : 0;
                dist[candidate] = (count + 1.0) / denominator;
            }
            Normalize(dist);
            return dist;
        }

        /// <summary>
        /// Returns (count + κ·backoff)/(total + κ) per action. With null or empty counts this
        /// reproduces the backoff exactly, and an action missing from the backoff gets a zero
        /// prior.
        /// </summary>
        private static Dictionary<SweepAction, double> Smooth(Dictionary<SweepAction, int> counts, Dictionary<SweepAction, double> backoff, double kappa)
        {
            int total = Sum(counts);
            var dist = new Dictionary<SweepAction, double>();
            foreach (SweepAction candidate in ActionSet)
            {
                int value;
                int count = counts != null && counts.TryGetValue(candidate, out value) ? value : 0;
                double prior;
                double backoffValue = backoff.TryGetValue(candidate, out prior) ? prior : 0;
                dist[candidate] = (count + kappa * backoffValue) / (total + kappa);
            }
            return dist;
        }

        /// <summary>
        /// Returns clamped attend-versus-discard log-odds: ln(attendDocs/discardDocs) + subject sum
        /// + 0.3 × body sum. Example: 2 subject matches and 10 body matches give contentEvidence 2
        /// + 3 = 5 and informativeTokens 12.
        /// </summary>
        private double ContentActionLogOdds(List<int> subjectTokens, List<int> bodyTokens, out int informativeTokens, out double contentEvidence)
        {
            informativeTokens = 0;
            contentEvidence = 0;
            if (ContentAttendDocs == 0 || ContentDiscardDocs == 0)
            {
                return 0;
            }
            int subjectMatched;
            double subjectLogOdds = FieldActionLogOdds(subjectTokens, ContentActionSubject, SubjectAttendTokenTotal, SubjectDiscardTokenTotal, true, out subjectMatched);
            int bodyMatched;
            double bodyLogOdds = FieldActionLogOdds(bodyTokens, ContentActionBody, BodyAttendTokenTotal, BodyDiscardTokenTotal, false, out bodyMatched);
            informativeTokens = subjectMatched + bodyMatched;
            if (informativeTokens == 0)
            {
                return 0;
            }
            contentEvidence = subjectMatched + BodyContentWeight * bodyMatched;
            double logOdds = Math.Log(ContentAttendDocs) - Math.Log(ContentDiscardDocs)
                + SubjectContentWeight * subjectLogOdds + BodyContentWeight * bodyLogOdds;
            return Math.Max(-ContentLogOddsClamp, Math.Min(ContentLogOddsClamp, logOdds));
        }

        /// <summary>
        /// Multinomial Naive Bayes ratio with add-one smoothing, where vocab is the number of known
        /// tokens. Example: totals 100 and 300 with vocab 200 give denominators 300 and 500. A
        /// token with counts [9, 1] contributes ln((10/300)/(2/500)) ≈ 2.12. Unknown tokens are
        /// ignored and not counted in matched.
        /// </summary>
        private static double FieldActionLogOdds(List<int> tokens, Dictionary<int, int[]> table, int attendTotal, int discardTotal, bool takeAll, out int matched)
        {
            matched = 0;
            if (tokens == null || tokens.Count == 0 || table.Count == 0)
            {
                return 0;
            }
            double vocab = Math.Max(1, table.Count);
            double attendDenominator = attendTotal + NbAlpha * vocab;
            double discardDenominator = discardTotal + NbAlpha * vocab;
            var contributions = new List<double>();
            foreach (int token in tokens)
            {
                int[] counts;
                if (table.TryGetValue(token, out counts))
                {
                    matched++;
                    double attendProb = (counts[0] + NbAlpha) / attendDenominator;
                    double discardProb = (counts[1] + NbAlpha) / discardDenominator;
                    contributions.Add(Math.Log(attendProb) - Math.Log(discardProb));
                }
            }
            if (contributions.Count == 0)
            {
                return 0;
            }
            // matched still counts every known token, including those the top-K selection drops
            // from the body sum.
            IEnumerable<double> selected = takeAll
                ? contributions
                : contributions.OrderByDescending(Math.Abs).Take(ContentTopK);
            double sum = 0;
            foreach (double contribution in selected)
            {
                sum += contribution;
            }
            return sum;
        }

        /// <summary>
        /// Suggests a category only when the sender or its domain has category history in this
        /// account kind; content can sharpen the result but never decide it alone. diagnostics is
        /// set on every return path and explains the decision.
        /// </summary>
        public bool TryPredictCategory(SweepLearningExample example, SweepAccountKind accountKind, out string category, out float confidence, out string diagnostics)
        {
            category = null;
            confidence = 0f;
            diagnostics = null;
            if (example == null)
            {
                diagnostics = "no category: null example";
                return false;
            }

            List<int> subjectTokens = SubjectTokens(example.Subject);
            List<int> bodyTokens = BodyTokens(example.Body);
            ulong senderHash = SweepFrequencyHasher.Hash(example.SenderAddress);
            ulong domainHash = DomainHash(example.SenderDomain);
            List<string> labels = null;
            Dictionary<string, double> reputation = null;
            Dictionary<string, double> baseline = null;
            int repEvidence = 0;

            Dictionary<string, int> totals;
            // Candidate labels are the categories seen for this account kind. baseline is their
            // add-one share and serves as the reference for lift.
            if (CategoryTotals.TryGetValue(accountKind, out totals) && totals != null && totals.Count > 0)
            {
                labels = totals.Keys.ToList();
                Dictionary<ulong, Dictionary<string, int>> senderTable;
                SenderCategory.TryGetValue(accountKind, out senderTable);
                Dictionary<ulong, Dictionary<string, int>> domainTable;
                DomainCategory.TryGetValue(accountKind, out domainTable);
                Dictionary<string, int> senderCounts = null;
                Dictionary<string, int> domainCounts = null;
                senderTable?.TryGetValue(senderHash, out senderCounts);
                domainTable?.TryGetValue(domainHash, out domainCounts);
                repEvidence = SumStrings(senderCounts) + SumStrings(domainCounts);
                baseline = LaplaceDistribution(totals, labels);
                Dictionary<string, double> domainDist = SmoothStrings(domainCounts, baseline, labels, BackoffKappa);
                reputation = SmoothStrings(senderCounts, domainDist, labels, BackoffKappa);
            }

            // Covers three cases: an account kind with no totals, and a sender and domain that are
            // both unknown in it.
            if (labels == null || reputation == null || repEvidence <= 0)
            {
                diagnostics = "no category: no history for this sender or its domain (won't guess from content alone)";
                return false;
            }

            int contentMatches;
            Dictionary<string, double> content = ContentCategoryDistribution(subjectTokens, bodyTokens, labels, out contentMatches);
            // Weights are plain match and evidence counts capped at 20 and 10. Content weight is
            // zero when no token is known.
            double repWeight = Math.Min(repEvidence, CategoryRepEvidenceCap);
            double contentWeight = contentMatches > 0 ? Math.Min(contentMatches, CategoryContentEvidenceCap) : 0;
            Dictionary<string, double> final;
            string source;
            if (contentWeight <= 0)
            {
                final = reputation;
                source = "reputation-only";
            }
            else
            {
                final = BlendCategoryDistributions(reputation, content, labels, repWeight, contentWeight);
                source = "blended";
            }

            // Lift is measured against the account-wide baseline. Example: a final Travel of 0.5
            // over a baseline of 0.3 gives lift 0.2 and is accepted. The same 0.5 over a baseline
            // of 0.4 gives lift 0.1 and is rejected.
            KeyValuePair<string, double> winner = final.OrderByDescending(p => p.Value).First();
            double baseValue;
            double winnerBase = baseline != null && baseline.TryGetValue(winner.Key, out baseValue) ? baseValue : 0;
            double lift = winner.Value - winnerBase;
            // The top three labels are formatted only for the diagnostics string and do not affect
            // the decision.
            string top = string.Join(", ", final.OrderByDescending(p => p.Value).Take(3)
                .Select(p => string.Format("{0}={1:0.###}", p.Key, p.Value)));
            string evidence = string.Format("source={0}, repEvidence={1}(w={2:0.#}), contentMatches={3}(w={4:0.#})", source, repEvidence, repWeight, contentMatches, contentWeight);

            if (winner.Value < MinCategoryConfidence || lift < MinCategoryLift)
            {
                diagnostics = string.Format("no category: winner {0}={1:0.###} (base={2:0.###}, lift={3:0.###}) ", winner.Key, winner.Value, winnerBase, lift)
                    + string.Format("below thresholds (minConf={0:0.###}, minLift={1:0.###}); ", MinCategoryConfidence, MinCategoryLift)
                    + "top: [" + top + "]; " + evidence;
                return false;
            }

            category = winner.Key;
            confidence = (float)winner.Value;
            diagnostics = string.Format("category {0}={1:0.###} (base={2:0.###}, lift={3:0.###}); ", winner.Key, winner.Value, winnerBase, lift)
                + "top: [" + top + "]; " + evidence;
            return true;
        }

        /// <summary>
        /// With no known tokens, returns a uniform distribution over the labels. Otherwise it
        /// scores each label by an add-one log prior from GlobalCategoryTotals plus the subject
        /// log-likelihood and 0.3 × the body log-likelihood, then applies Softmax.
        /// </summary>
        private Dictionary<string, double> ContentCategoryDistribution(List<int> subjectTokens, List<int> bodyTokens, List<string> labels, out int matched)
        {
            matched = 0;
            Dictionary<string, double> uniform = labels.ToDictionary(l => l, _ => 1.0 / labels.Count, StringComparer.OrdinalIgnoreCase);
            matched += CountMatched(subjectTokens, ContentCategorySubject);
            matched += CountMatched(bodyTokens, ContentCategoryBody);
            if (matched == 0)
            {
                return uniform;
            }
            double subjectVocab = Math.Max(1, ContentCategorySubject.Count);
            double bodyVocab = Math.Max(1, ContentCategoryBody.Count);
            int globalTotal = Math.Max(1, GlobalCategoryTotals.Values.Sum());
            var logScores = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (string label in labels)
            {
                int count;
                double score = Math.Log(((GlobalCategoryTotals.TryGetValue(label, out count) ? count : 0) + 1.0) / (globalTotal + labels.Count));
                score += SubjectContentWeight * FieldCategoryLogProb(subjectTokens, ContentCategorySubject, ContentCategorySubjectTokenTotal, subjectVocab, label);
                score += BodyContentWeight * FieldCategoryLogProb(bodyTokens, ContentCategoryBody, ContentCategoryBodyTokenTotal, bodyVocab, label);
                logScores[label] = score;
            }
            return Softmax(logScores);
        }

        /// <summary>
        /// Counts tokens present in the table. Because token lists are distinct, this equals the
        /// number of distinct known tokens.
        /// </summary>
        private static int CountMatched(List<int> tokens, Dictionary<int, Dictionary<string, int>> table)
        {
            if (tokens == null || table.Count == 0)
            {
                return 0;
            }
            int matched = 0;
            foreach (int token in tokens)
            {
                if (table.ContainsKey(token))
                {
                    matched++;
                }
            }
            return matched;
        }

        /// <summary>
        /// Sums ln((count + 1)/(labelTotal + vocab)) over known tokens. Example: label total 50 and
        /// vocab 100 give a denominator of 150, and a token seen 4 times adds ln(5/150). Unknown
        /// tokens are skipped for every label alike, so they do not change the ranking.
        /// </summary>
        private static double FieldCategoryLogProb(List<int> tokens, Dictionary<int, Dictionary<string, int>> table, Dictionary<string, int> tokenTotals, double vocab, string label)
        {
            if (tokens == null || tokens.Count == 0 || table.Count == 0)
            {
                return 0;
            }
            int total;
            double denominator = (tokenTotals.TryGetValue(label, out total) ? total : 0) + NbAlpha * vocab;
            double logProb = 0;
            foreach (int token in tokens)
            {
                Dictionary<string, int> counts;
                if (table.TryGetValue(token, out counts))
                {
                    int value;
                    int count = counts.TryGetValue(label, out value) ? value : 0;
                    logProb += Math.Log((count + NbAlpha) / denominator);
                }
            }
            return logProb;
        }

        /// <summary>
        /// Log-linear pooling: a weighted geometric mean of the two distributions, renormalized by
        /// Softmax. Example: weights 20 and 5 give shares 0.8 and 0.2, so values 0.6 and 0.2 score
        /// 0.8·ln0.6 + 0.2·ln0.2 ≈ −0.73. The 1e-9 floor keeps the log finite.
        /// </summary>
        private static Dictionary<string, double> BlendCategoryDistributions(Dictionary<string, double> repDist, Dictionary<string, double> contentDist, List<string> labels, double wRep, double wContent)
        {
            double total = wRep + wContent;
            double repShare = wRep / total;
            double contentShare = wContent / total;
            var logScores = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (string label in labels)
            {
                double repValue;
                double rep = repDist.TryGetValue(label, out repValue) ? Math.Max(1e-9, repValue) : 1e-9;
                double contentValue;
                double content = contentDist.TryGetValue(label, out contentValue) ? Math.Max(1e-9, contentValue) : 1e-9;
                logScores[label] = repShare * Math.Log(rep) + contentShare * Math.Log(content);
            }
            return Softmax(logScores);
        }

        /// <summary>
        /// Returns false only for a null example or when no Flag history exists. Otherwise it
        /// returns true and falls back to global means where sender and domain stats are missing.
        /// On a null example the outputs are priority 0 and intensity 1. scheduleTarget stays None
        /// if no label exists or parsing fails.
        /// </summary>
        public bool TryPredictFlagDetails(SweepLearningExample example, out SweepScheduleTarget scheduleTarget, out float durationMinutes, out float priority, out float intensity)
        {
            scheduleTarget = SweepScheduleTarget.None;
            durationMinutes = 0f;
            priority = example?.Priority ?? 0;
            intensity = example?.Intensity ?? 1;
            if (example == null || GlobalFlag.Count == 0)
            {
                return false;
            }

            ulong senderHash = SweepFrequencyHasher.Hash(example.SenderAddress);
            ulong domainHash = DomainHash(example.SenderDomain);
            FlagStats senderStats;
            SenderFlag.TryGetValue(senderHash, out senderStats);
            FlagStats domainStats;
            DomainFlag.TryGetValue(domainHash, out domainStats);

            // The same shrinkage applies to all three fields. Only the selected sum differs, and
            // Count is shared.
            durationMinutes = (float)ShrinkEstimate(senderStats, domainStats, s => s.DurationSum, GlobalMean(GlobalFlag, s => s.DurationSum));
            priority = (float)ShrinkEstimate(senderStats, domainStats, s => s.PrioritySum, GlobalMean(GlobalFlag, s => s.PrioritySum));
            intensity = (float)ShrinkEstimate(senderStats, domainStats, s => s.IntensitySum, GlobalMean(GlobalFlag, s => s.IntensitySum));

            string label = PredictScheduleLabel(senderHash, domainHash);
            SweepScheduleTarget parsed;
            if (!string.IsNullOrEmpty(label) && Enum.TryParse(label, out parsed))
            {
                scheduleTarget = parsed;
            }
            return true;
        }

        /// <summary>
        /// Hard backoff, not smoothing: the most frequent label at the first level that has any
        /// counts wins. The order is sender, then domain, then global. Returns null when no Flag
        /// example carried a schedule target.
        /// </summary>
        private string PredictScheduleLabel(ulong senderHash, ulong domainHash)
        {
            Dictionary<string, int> senderCounts;
            SenderSchedule.TryGetValue(senderHash, out senderCounts);
            if (senderCounts != null && senderCounts.Count > 0)
            {
                return senderCounts.OrderByDescending(p => p.Value).First().Key;
            }
            Dictionary<string, int> domainCounts;
            DomainSchedule.TryGetValue(domainHash, out domainCounts);
            if (domainCounts != null && domainCounts.Count > 0)
            {
                return domainCounts.OrderByDescending(p => p.Value).First().Key;
            }
            if (GlobalSchedule.Count > 0)
            {
                return GlobalSchedule.OrderByDescending(p => p.Value).First().Key;
            }
            return null;
        }

        /// <summary>
        /// Shrinks each level toward the one above it with strength κ. Example: global mean 30,
        /// domain Count 5 and Sum 300 give (300 + 150)/10 = 45. A sender with Count 2 and Sum 120
        /// then gives (120 + 225)/7 ≈ 49.3. Counts are weighted.
        /// </summary>
        private static double ShrinkEstimate(FlagStats sender, FlagStats domain, Func<FlagStats, double> selector, double globalMean)
        {
            double estimate = globalMean;
            if (domain != null && domain.Count > 0)
            {
                estimate = (selector(domain) + BackoffKappa * globalMean) / (domain.Count + BackoffKappa);
            }
            if (sender != null && sender.Count > 0)
            {
                return (selector(sender) + BackoffKappa * estimate) / (sender.Count + BackoffKappa);
            }
            return estimate;
        }

        /// <summary>
        /// Weighted mean over all Flag examples, or 0 when there are none.
        /// </summary>
        private static double GlobalMean(FlagStats stats, Func<FlagStats, double> selector)
        {
            if (stats == null || stats.Count == 0)
            {
                return 0;
            }
            return selector(stats) / stats.Count;
        }

        /// <summary>
        /// Adds the domain and sender counts, so one sender at a known domain is counted at both
        /// levels. Example: domain 4 plus sender 2 gives 6, which already saturates the boost.
        /// Generic domains contribute nothing.
        /// </summary>
        private int CorrespondenceCount(SweepLearningExample example)
        {
            if (Correspondence == null || Correspondence.Count == 0)
            {
                return 0;
            }
            int count = 0;
            ulong domainHash = DomainHash(example.SenderDomain);
            int domainCount;
            if (domainHash != 0UL && Correspondence.TryGetValue(domainHash, out domainCount))
            {
                count += domainCount;
            }
            ulong senderHash = SweepFrequencyHasher.Hash(example.SenderAddress);
            int senderCount;
            if (senderHash != 0UL && Correspondence.TryGetValue(senderHash, out senderCount))
            {
                count += senderCount;
            }
            return count;
        }

        /// <summary>
        /// Writes every serialized table except Correspondence and IsReady, which are marked
        /// JsonIgnore. An empty path is a silent no-op. I/O and serialization exceptions propagate
        /// to the caller.
        /// </summary>
        public void SaveAggregates(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            string json = JsonConvert.SerializeObject(this);
            File.WriteAllText(path, json, Encoding.UTF8);
        }

        /// <summary>
        /// Returns null when the file is missing, the version differs, or reading fails (failures
        /// are logged), so callers must handle null. A loaded model starts with empty
        /// Correspondence until LoadCorrespondence runs.
        /// </summary>
        public static SweepCountModel LoadAggregates(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return null;
                }
                SweepCountModel model = JsonConvert.DeserializeObject<SweepCountModel>(File.ReadAllText(path, Encoding.UTF8));
                if (model == null || model.Version != CurrentVersion)
                {
                    return null;
                }
                // A JSON null overrides the property initializers, so every collection must be
                // restored before predictions index into it.
                model.EnsureCollections();
                return model;
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to load Smart Sweep aggregate model.", ex);
                return null;
            }
        }

        /// <summary>
        /// Unlike SaveAggregates, failures here are logged rather than thrown. A null dictionary is
        /// written as an empty object.
        /// </summary>
        public void SaveCorrespondence(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            try
            {
                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                string json = JsonConvert.SerializeObject(Correspondence ?? new Dictionary<ulong, int>());
                File.WriteAllText(path, json, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to save Smart Sweep correspondence data.", ex);
            }
        }

        /// <summary>
        /// Always leaves Correspondence non-null. A missing file or a read failure replaces any
        /// existing counts with an empty dictionary, which switches off the correspondence boost.
        /// </summary>
        public void LoadCorrespondence(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    Correspondence = new Dictionary<ulong, int>();
                    return;
                }
                string json = File.ReadAllText(path, Encoding.UTF8);
                Correspondence = JsonConvert.DeserializeObject<Dictionary<ulong, int>>(json) ?? new Dictionary<ulong, int>();
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to load Smart Sweep correspondence data.", ex);
                Correspondence = new Dictionary<ulong, int>();
            }
        }

        /// <summary>
        /// Replaces null collections left by deserialization with empty ones, so lookups and
        /// TryGetValue calls never hit a null table.
        /// </summary>
        private void EnsureCollections()
        {
            ActionTotals = ActionTotals ?? new Dictionary<SweepAction, int>();
            SenderAction = SenderAction ?? new Dictionary<ulong, Dictionary<SweepAction, int>>();
            DomainAction = DomainAction ?? new Dictionary<ulong, Dictionary<SweepAction, int>>();
            ContentActionSubject = ContentActionSubject ?? new Dictionary<int, int[]>();
            ContentActionBody = ContentActionBody ?? new Dictionary<int, int[]>();
            CategoryTotals = CategoryTotals ?? new Dictionary<SweepAccountKind, Dictionary<string, int>>();
            SenderCategory = SenderCategory ?? new Dictionary<SweepAccountKind, Dictionary<ulong, Dictionary<string, int>>>();
            DomainCategory = DomainCategory ?? new Dictionary<SweepAccountKind, Dictionary<ulong, Dictionary<string, int>>>();
            GlobalCategoryTotals = GlobalCategoryTotals ?? new Dictionary<string, int>();
            ContentCategorySubject = ContentCategorySubject ?? new Dictionary<int, Dictionary<string, int>>();
            ContentCategoryBody = ContentCategoryBody ?? new Dictionary<int, Dictionary<string, int>>();
            ContentCategorySubjectTokenTotal = ContentCategorySubjectTokenTotal ?? new Dictionary<string, int>();
            ContentCategoryBodyTokenTotal = ContentCategoryBodyTokenTotal ?? new Dictionary<string, int>();
            GlobalFlag = GlobalFlag ?? new FlagStats();
            SenderFlag = SenderFlag ?? new Dictionary<ulong, FlagStats>();
            DomainFlag = DomainFlag ?? new Dictionary<ulong, FlagStats>();
            GlobalSchedule = GlobalSchedule ?? new Dictionary<string, int>();
            SenderSchedule = SenderSchedule ?? new Dictionary<ulong, Dictionary<string, int>>();
            DomainSchedule = DomainSchedule ?? new Dictionary<ulong, Dictionary<string, int>>();
            Correspondence = Correspondence ?? new Dictionary<ulong, int>();
        }

        private static List<int> SubjectTokens(string subject)
        {
            return DistinctTokensOf(subject, MaxSubjectTokens);
        }

        private static List<int> BodyTokens(string body)
        {
            return DistinctTokensOf(body, MaxBodyTokens);
        }

        /// <summary>
        /// Deduplicates token hashes and stops as soon as cap distinct hashes are collected, so
        /// later tokens in long text are never considered. Null or empty text yields an empty list.
        /// </summary>
        private static List<int> DistinctTokensOf(string text, int cap)
        {
            if (string.IsNullOrEmpty(text))
            {
                return new List<int>();
            }
            var hashes = new HashSet<int>();
            int tokenCount;
            foreach (SweepTokenInfo token in SweepTokenization.Tokenize(text, out tokenCount))
            {
                hashes.Add(token.Hash);
                if (hashes.Count >= cap)
                {
                    break;
                }
            }
            return hashes.ToList();
        }

        // 0 = attend (Flag/Hold), 1 = discard (Delete/Archive), -1 = no content vote.
        private static int ContentGroup(SweepAction action)
        {
            // Leave, Complete and None fall to −1, so those examples update no content table.
            switch (action)
            {
                case SweepAction.Delete:
                case SweepAction.Archive:
                    return 1;
                case SweepAction.Flag:
                case SweepAction.Hold:
                    return 0;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// A null key, such as a null category, is ignored. For value-type keys the check never
        /// triggers.
        /// </summary>
        private static void Increment<TKey>(Dictionary<TKey, int> dictionary, TKey key, int amount = 1)
        {
            if (key == null)
            {
                return;
            }
            int current;
            dictionary[key] = dictionary.TryGetValue(key, out current) ? current + amount : amount;
        }

        /// <summary>
        /// When the inner key type is string, such as categories or schedule labels, the inner
        /// dictionary is created case-insensitive. The cast through object is needed because the
        /// compiler cannot convert between the generic types directly.
        /// </summary>
        private static void IncrementNested<TOuter, TInner>(Dictionary<TOuter, Dictionary<TInner, int>> dictionary, TOuter outer, TInner inner, int amount = 1)
        {
            Dictionary<TInner, int> innerDictionary;
            if (!dictionary.TryGetValue(outer, out innerDictionary))
            {
                innerDictionary = typeof(TInner) == typeof(string)
                    ? (Dictionary<TInner, int>)(object)new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<TInner, int>();
                dictionary[outer] = innerDictionary;
            }
            Increment(innerDictionary, inner, amount);
        }

        /// <summary>
        /// Same creation rule as IncrementNested, but returns the inner dictionary for the caller
        /// to increment.
        /// </summary>
        private static Dictionary<TInner, int> GetOrAdd<TOuter, TInner>(Dictionary<TOuter, Dictionary<TInner, int>> dictionary, TOuter key)
        {
            Dictionary<TInner, int> innerDictionary;
            if (!dictionary.TryGetValue(key, out innerDictionary))
            {
                innerDictionary = typeof(TInner) == typeof(string)
                    ? (Dictionary<TInner, int>)(object)new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<TInner, int>();
                dictionary[key] = innerDictionary;
            }
            return innerDictionary;
        }

        /// <summary>
        /// Overload for the category tables, whose inner value is itself a dictionary keyed by
        /// hash.
        /// </summary>
        private static Dictionary<ulong, Dictionary<string, int>> GetOrAdd(Dictionary<SweepAccountKind, Dictionary<ulong, Dictionary<string, int>>> dictionary, SweepAccountKind key)
        {
            Dictionary<ulong, Dictionary<string, int>> innerDictionary;
            if (!dictionary.TryGetValue(key, out innerDictionary))
            {
                innerDictionary = new Dictionary<ulong, Dictionary<string, int>>();
                dictionary[key] = innerDictionary;
            }
            return innerDictionary;
        }

        /// <summary>
        /// Creates and stores a zeroed FlagStats on first use, so AccumulateFlag can add to it in
        /// place.
        /// </summary>
        private static FlagStats GetOrAddFlag(Dictionary<ulong, FlagStats> dictionary, ulong key)
        {
            FlagStats stats;
            if (!dictionary.TryGetValue(key, out stats))
            {
                stats = new FlagStats();
                dictionary[key] = stats;
            }
            return stats;
        }

        /// <summary>
        /// Null counts sum to 0, which lets callers pass a failed TryGetValue result straight in.
        /// </summary>
        private static int Sum(Dictionary<SweepAction, int> counts)
        {
            if (counts == null)
            {
                return 0;
            }
            int total = 0;
            foreach (int count in counts.Values)
            {
                total += count;
            }
            return total;
        }

        private static int SumStrings(Dictionary<string, int> counts)
        {
            if (counts == null)
            {
                return 0;
            }
            int total = 0;
            foreach (int count in counts.Values)
            {
                total += count;
            }
            return total;
        }

        /// <summary>
        /// Add-one distribution over the labels. Example: Travel 7 and Bills 1 give a denominator
        /// of 10, so 0.8 and 0.2.
        /// </summary>
        private static Dictionary<string, double> LaplaceDistribution(Dictionary<string, int> counts, List<string> labels)
        {
            var dist = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            double denominator = SumStrings(counts) + labels.Count;
            foreach (string label in labels)
            {
                int value;
                int count = counts.TryGetValue(label, out value) ? value : 0;
                dist[label] = (count + 1.0) / denominator;
            }
            NormalizeStrings(dist);
            return dist;
        }

        /// <summary>
        /// String-keyed twin of Smooth. With null counts it returns the backoff values unchanged.
        /// </summary>
        private static Dictionary<string, double> SmoothStrings(Dictionary<string, int> counts, Dictionary<string, double> backoff, List<string> labels, double kappa)
        {
            int total = SumStrings(counts);
            var dist = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (string label in labels)
            {
                int value;
                int count = counts != null && counts.TryGetValue(label, out value) ? value : 0;
                double prior;
                double backoffValue = backoff.TryGetValue(label, out prior) ? prior : 0;
                dist[label] = (count + kappa * backoffValue) / (total + kappa);
            }
            return dist;
        }

        /// <summary>
        /// Actions missing from the dictionary are left absent rather than added.
        /// </summary>
        private static void Multiply(Dictionary<SweepAction, double> dist, SweepAction action, double factor)
        {
            double value;
            if (dist.TryGetValue(action, out value))
            {
                dist[action] = value * factor;
            }
        }

        /// <summary>
        /// Scales both actions by the same factor, keeping their ratio. Example: Flag 0.1 and Hold
        /// 0.1 with old mass 0.2 and new mass 0.3 give factor 1.5, so 0.15 each.
        /// </summary>
        private static void RescaleGroup(Dictionary<SweepAction, double> dist, SweepAction first, SweepAction second, double oldMass, double newMass)
        {
            if (oldMass <= 0)
            {
                return;
            }
            double factor = newMass / oldMass;
            Multiply(dist, first, factor);
            Multiply(dist, second, factor);
        }

        /// <summary>
        /// Branching keeps the argument to Math.Exp at or below zero. A large |x| therefore
        /// underflows to 0 instead of overflowing to infinity, which would make exp/(1 + exp) NaN.
        /// </summary>
        private static double Sigmoid(double x)
        {
            if (x >= 0)
            {
                double negExp = Math.Exp(-x);
                return 1.0 / (1.0 + negExp);
            }
            double exp = Math.Exp(x);
            return exp / (1.0 + exp);
        }

        /// <summary>
        /// Non-positive, NaN and infinite entries become 0. If no positive finite mass remains,
        /// every key gets 1/Count.
        /// </summary>
        private static void Normalize(Dictionary<SweepAction, double> dist)
        {
            double total = dist.Values.Where(v => v > 0 && !double.IsNaN(v) && !double.IsInfinity(v)).Sum();
            if (total <= 0)
            {
                double uniform = 1.0 / dist.Count;
                foreach (SweepAction key in dist.Keys.ToList())
                {
                    dist[key] = uniform;
                }
                return;
            }
            foreach (SweepAction key in dist.Keys.ToList())
            {
                double value = dist[key];
                dist[key] = value > 0 && !double.IsNaN(value) && !double.IsInfinity(value) ? value / total : 0;
            }
        }

        /// <summary>
        /// No filtering is done here. A non-positive total leaves the values unchanged.
        /// </summary>
        private static void NormalizeStrings(Dictionary<string, double> dist)
        {
            double total = dist.Values.Sum();
            if (total <= 0)
            {
                return;
            }
            foreach (string key in dist.Keys.ToList())
            {
                dist[key] = dist[key] / total;
            }
        }

        /// <summary>
        /// Subtracting the maximum keeps Math.Exp in range. The top label maps to exp(0) = 1, so
        /// the total is at least 1 for finite scores. An empty input returns an empty result.
        /// </summary>
        private static Dictionary<string, double> Softmax(Dictionary<string, double> logScores)
        {
            var result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            if (logScores.Count == 0)
            {
                return result;
            }
            double max = logScores.Values.Max();
            double total = 0;
            foreach (KeyValuePair<string, double> entry in logScores)
            {
                double value = Math.Exp(entry.Value - max);
                result[entry.Key] = value;
                total += value;
            }
            if (total > 0)
            {
                foreach (string key in result.Keys.ToList())
                {
                    result[key] = result[key] / total;
                }
            }
            return result;
        }

        /// <summary>
        /// NaN and infinity map to min rather than propagating into the duration sums.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return min;
            }
            return Math.Max(min, Math.Min(max, value));
        }

        /// <summary>
        /// Holds weighted sums rather than means. Count is the summed example weight, and a mean is
        /// a sum divided by Count, as in GlobalMean.
        /// </summary>
        public sealed class FlagStats
        {
            public int Count { get; set; }
            public double DurationSum { get; set; }
            public double PrioritySum { get; set; }
            public double IntensitySum { get; set; }
        }
    }
}
