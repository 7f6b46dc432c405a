/*
 * Turns email training rows into sparse feature vectors and fits linear models on them with plain
 * stochastic gradient descent. FirstPrinciplesFeatureExtractor fills up to fourteen numeric slots
 * from header flags and timing values. It then hashes lowercase alphanumeric tokens from six text
 * fields into 65536 buckets placed after those slots, and returns a FirstPrinciplesFeatureVector
 * whose arrays may be rented from ArrayPool, in which case the caller must dispose it.
 * FirstPrinciplesTrainer reads those vectors through their raw arrays and Count, training either
 * one logistic head per label or one linear regression on standardized targets, with
 * FirstPrinciplesMath supplying the sparse dot product and sigmoid. Weight index 0 is the bias:
 * the extractor always sets it to 1 and the trainers exempt it from L2 decay.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;

namespace MyPA.MachineLearning
{
    /// <summary>
    /// Sparse feature extractor built entirely on top of .NET primitives.
    ///
    /// <para>
    /// This implementation is intentionally independent of every external ML
    /// library (no ML.NET, no TensorFlow, no model interface).  It turns raw
    /// <see cref="SweepTrainingRow"/> instances (emails) into a sparse vector
    /// representation that can be consumed by the first-principles trainers
    /// shipped alongside this file.
    /// </para>
    ///
    /// <para>
    /// The extractor mixes two kinds of signals:
    /// <list type="number">
    ///   <item>
    ///     <description>
    ///       Numeric "is-it-a-newsletter / is-it-personal?" features derived
    ///       from the email's MIME headers (e.g. presence of a
    ///       <c>List-Unsubscribe</c> header, <c>Auto-Submitted: auto-generated</c>
    ///       header, etc.).
    ///     </description>
    ///   </item>
    ///   <item>
    ///     <description>
    ///       A hashed bag-of-words taken from the sender address, sender
    ///       domain, subject, body, To-line and Cc-line (tokens hashed into a
    ///       fixed bucket count, each bucket holding the raw token count).
    ///     </description>
    ///   </item>
    /// </list>
    /// </para>
    /// </summary>
    internal sealed class FirstPrinciplesFeatureExtractor
    {
        /// <summary>Number of "numeric" features emitted before the hashed bag-of-words.</summary>
        private const int NumericFeatureCount = 14;

        /// <summary>Number of buckets in the hashed bag-of-words section.</summary>
        private const int HashFeatureCount = 65536;

        /// <summary>
        /// Divisors used by Normalize, where a raw value at or above its divisor saturates at 1:
        /// hour 12 gives 12/23 ≈ 0.52, while 40 recipients gives 40/20 = 2, which is clamped to 1.
        /// </summary>
        private const float HourNormalizer = 23f;
        private const float DayNormalizer = 6f;
        private const float RecipientNormalizer = 20f;

        /// <summary>
        /// Per-field salt mixed into the hash so that, for example, the token
        /// "alerts" appearing in the domain does not collide with the token
        /// "alerts" appearing in the subject line.  The values are arbitrary
        /// odd numbers chosen to spread bits.
        /// </summary>
        private enum FieldSalt : int
        {
            SenderAddress = 487532477,
            SenderDomain = 936700719,
            Subject = 1173080695,
            Body = 1369615933,
            ToLine = 1628858289,
            CcLine = 2117564849
        }

        /// <summary>
        /// Shared pool of token-count dictionaries reused by Extract calls on any thread. Every
        /// access goes through BucketCountPoolLock, and dictionaries are cleared before they are
        /// pushed back.
        /// </summary>
        private static readonly Stack<Dictionary<int, int>> BucketCountPool = new Stack<Dictionary<int, int>>();
        private static readonly object BucketCountPoolLock = new object();

        /// <summary>
        /// Total number of features ever produced.
        /// </summary>
        public int FeatureCount
        {
            // Hash buckets start right after the numeric slots, so indices run from 0 to 65549 and
            // any weight array scored against these vectors needs this length.
            get { return NumericFeatureCount + HashFeatureCount; }
        }

        /// <summary>
        /// Convert a single <see cref="SweepTrainingRow"/> into a sparse
        /// feature vector.
        /// </summary>
        public FirstPrinciplesFeatureVector Extract(SweepTrainingRow row, bool rentFromPool = false)
        {
            if (row == null)
            {
                throw new ArgumentNullException(nameof(row));
            }

            // Numeric features are staged on the stack because there are at most fourteen;
            // zero-valued ones are dropped, so numericCount can end below 14.
            Span<int> numericIndices = stackalloc int[NumericFeatureCount];
            Span<float> numericValues = stackalloc float[NumericFeatureCount];
            int numericCount = 0;

            // Slot 0 is the bias and is always written with 1, even though every other slot is
            // skipped when its value is zero.
            AddNumericFeature(ref numericCount, numericIndices, numericValues, 0, 1f); // bias
            AddNumericFeature(ref numericCount, numericIndices, numericValues, 1, Clamp01(row.HasAttachments));
            // NaN or infinite inputs normalize to 0 and are then dropped like any other zero.
            AddNumericFeature(ref numericCount, numericIndices, numericValues, 2, Normalize(row.HourOfDay, HourNormalizer));
            AddNumericFeature(ref numericCount, numericIndices, numericValues, 3, Normalize(row.DayOfWeek, DayNormalizer));
            AddNumericFeature(ref numericCount, numericIndices, numericValues, 4, Normalize(row.RecipientsCount, RecipientNormalizer));
            AddNumericFeature(ref numericCount, numericIndices, numericValues, 5, Clamp01(row.DirectToMe));
            AddNumericFeature(ref numericCount, numericIndices, numericValues, 6, Clamp01(row.HasListManagementHeaders));
            AddNumericFeature(ref numericCount, numericIndices, numericValues, 7, Clamp01(row.HasReplyHeaders));
            AddNumericFeature(ref numericCount, numericIndices, numericValues, 8, Clamp01(row.HasReplyToHeader));
            AddNumericFeature(ref numericCount, numericIndices, numericValues, 9, Clamp01(row.HasAutoSubmittedHeader));
            AddNumericFeature(ref numericCount, numericIndices, numericValues, 10, Clamp01(row.AutoSubmittedIsAutoGenerated));
            AddNumericFeature(ref numericCount, numericIndices, numericValues, 11, Clamp01(row.HasPrecedenceBulk));
            AddNumericFeature(ref numericCount, numericIndices, numericValues, 12, Clamp01(row.HasAutoResponseSuppressAll));
            AddNumericFeature(ref numericCount, numericIndices, numericValues, 13, Clamp01(row.HasRealMailClientHeader));

            // Created lazily by the first field with non-whitespace text, so a row whose text
            // fields are all blank never touches the pool.
            Dictionary<int, int> bucketCounts = null;

            // Every field writes into the same dictionary; the per-field salt keeps identical
            // words from different fields apart, though distinct tokens can still share a bucket
            // after the modulo.
            int hashOffset = NumericFeatureCount;
            AddTokens(ref bucketCounts, row.SenderAddress, hashOffset, FieldSalt.SenderAddress);
            AddTokens(ref bucketCounts, row.SenderDomain, hashOffset, FieldSalt.SenderDomain);
            AddTokens(ref bucketCounts, row.Subject, hashOffset, FieldSalt.Subject);
            AddTokens(ref bucketCounts, row.Body, hashOffset, FieldSalt.Body);
            AddTokens(ref bucketCounts, row.ToLine, hashOffset, FieldSalt.ToLine);
            AddTokens(ref bucketCounts, row.CcLine, hashOffset, FieldSalt.CcLine);

            int textCount = bucketCounts?.Count ?? 0;
            int totalCount = numericCount + textCount;
            // Keeps the output arrays at least one element long.
            if (totalCount <= 0)
            {
                totalCount = 1;
                numericCount = 1;
            }

            // Rented arrays may be longer than requested; the vector records writeOffset as its
            // logical length, and the caller must Dispose it to hand the arrays back.
            var indices = rentFromPool ? ArrayPool<int>.Shared.Rent(totalCount) : new int[totalCount];
            var values = rentFromPool ? ArrayPool<float>.Shared.Rent(totalCount) : new float[totalCount];

            int writeOffset = 0;

            // Numeric entries come first in ascending slot order, then hashed buckets follow in
            // the dictionary's enumeration order.
            for (int i = 0; i < numericCount; i++)
            {
                indices[writeOffset] = numericIndices[i];
                values[writeOffset] = numericValues[i];
                writeOffset++;
            }

            if (bucketCounts != null)
            {
                foreach (var pair in bucketCounts)
                {
                    indices[writeOffset] = pair.Key;
                    // The raw token count is stored as a float, so a word seen three times in the
                    // subject yields the value 3 in its bucket.
                    values[writeOffset] = pair.Value;
                    writeOffset++;
                }

                // The dictionary is cleared and pooled here, after its contents are copied, so it
                // must not be used afterwards.
                ReturnBucketCounts(bucketCounts);
            }

            return new FirstPrinciplesFeatureVector(FeatureCount, indices, values, writeOffset, rentFromPool);
        }

        private static void AddNumericFeature(ref int count, Span<int> indices, Span<float> values, int index, float value)
        {
            // Near-zero values are skipped to keep the vector sparse; index 0 is exempt so the
            // bias entry is always present.
            if (index != 0 && Math.Abs(value) < 1e-6f)
            {
                return;
            }

            indices[count] = index;
            values[count] = value;
            count++;
        }

        private static void AddTokens(ref Dictionary<int, int> bucketCounts, string input, int offset, FieldSalt fieldSalt)
        {
            // Null, empty or whitespace-only fields add nothing and do not rent a dictionary.
            if (string.IsNullOrWhiteSpace(input))
            {
                return;
            }

            bucketCounts = bucketCounts ?? RentBucketCounts();

            // Tokens are maximal runs of letters or digits, so "Re: Q3-report" yields "re", "q3"
            // and "report"; punctuation and spaces only end a token.
            bool inToken = false;
            int current = 0;

            foreach (char ch in input)
            {
                if (char.IsLetterOrDigit(ch))
                {
                    char lower = char.ToLowerInvariant(ch);
                    if (!inToken)
                    {
                        inToken = true;
                        // Each token hash restarts at 17 and folds in lowercase characters as
                        // h*31+c with wrap-around, so the token "a" gives 17*31+97 = 624.
                        current = 17;
                    }

                    unchecked
                    {
                        current = (current * 31) + lower;
                    }
                }
                else if (inToken)
                {
                    CommitToken(bucketCounts, current, offset, fieldSalt);
                    inToken = false;
                }
            }

            // Flushes a token that runs to the end of the string, since no separator follows to
            // commit it.
            if (inToken)
            {
                CommitToken(bucketCounts, current, offset, fieldSalt);
            }
        }

        private static void CommitToken(Dictionary<int, int> bucketCounts, int tokenHash, int offset, FieldSalt fieldSalt)
        {
            // Masking the sign bit makes the hash non-negative, so the modulo lands in 0..65535; a
            // final hash of 70000 goes to bucket 14 + 4464 = 4478.
            int finalHash = CombineHash(fieldSalt, tokenHash) & int.MaxValue;
            int bucket = offset + (finalHash % HashFeatureCount);

            // Counts how often this bucket is hit across all fields of the current row.
            if (bucketCounts.TryGetValue(bucket, out int existing))
            {
                bucketCounts[bucket] = existing + 1;
            }
            else
            {
                bucketCounts[bucket] = 1;
            }
        }

        private static int CombineHash(FieldSalt fieldSalt, int tokenHash)
        {
            unchecked
            {
                // Mixes the field salt in before the token hash with the same 17/31 pattern, so
                // one token under two salts generally lands in different buckets.
                int hash = 17;
                hash = (hash * 31) + (int)fieldSalt;
                hash = (hash * 31) + tokenHash;
                return hash;
            }
        }

        private static Dictionary<int, int> RentBucketCounts()
        {
            // Pops a cleared dictionary if one is pooled; a new one is allocated outside the lock
            // otherwise.
            lock (BucketCountPoolLock)
            {
                if (BucketCountPool.Count > 0)
                {
                    return BucketCountPool.Pop();
                }
            }

            return new Dictionary<int, int>();
        }

        private static void ReturnBucketCounts(Dictionary<int, int> bucketCounts)
        {
            // Cleared before pushing so the next renter starts from empty counts.
            bucketCounts.Clear();

            lock (BucketCountPoolLock)
            {
                BucketCountPool.Push(bucketCounts);
            }
        }

        private static float Normalize(float value, float normalizer)
        {
            // A non-positive divisor yields 0 instead of dividing.
            if (normalizer <= 0f)
            {
                return 0f;
            }

            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return 0f;
            }

            // The quotient is clamped to [0,1], so negative inputs become 0.
            return Math.Max(0f, Math.Min(1f, value / normalizer));
        }

        private static float Clamp01(float value)
        {
            // Inputs are forced into [0,1], with NaN and infinities mapped to 0, which the
            // extractor then drops as zero.
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return 0f;
            }

            if (value < 0f)
            {
                return 0f;
            }

            if (value > 1f)
            {
                return 1f;
            }

            return value;
        }
    }

    /// <summary>
    /// A sparse feature vector returned by
    /// <see cref="FirstPrinciplesFeatureExtractor"/>.
    ///
    /// The feature count is recorded alongside the index/value arrays.
    /// </summary>
    internal sealed class FirstPrinciplesFeatureVector : IDisposable
    {
        /// <summary>
        /// _pooled marks arrays that came from ArrayPool and must go back on Dispose; _count is the
        /// logical length, which can be shorter than the arrays.
        /// </summary>
        private readonly bool _pooled;
        private int[] _indices;
        private float[] _values;
        private int _count;
        private bool _disposed;

        public FirstPrinciplesFeatureVector(int featureCount, int[] indices, float[] values, int count, bool pooled)
        {
            FeatureCount = featureCount;
            // Null arrays become empty ones and a negative count becomes 0, so Count is never
            // negative.
            _indices = indices ?? Array.Empty<int>();
            _values = values ?? Array.Empty<float>();
            _count = Math.Max(0, count);
            _pooled = pooled;
        }

        public int FeatureCount { get; }

        public int Count
        {
            get
            {
                if (_indices == null || _values == null)
                {
                    return 0;
                }

                // Count is capped by both array lengths, so an oversized count cannot make
                // Indices, Values or the trainers read past the end.
                int safeLength = Math.Min(_indices.Length, _values.Length);
                return Math.Min(_count, Math.Max(0, safeLength));
            }
        }

        /// <summary>
        /// Raw backing arrays, possibly longer than Count when rented; readers must stop at Count,
        /// as Dot and the trainers do.
        /// </summary>
        internal int[] IndicesArray => _indices;

        internal float[] ValuesArray => _values;

        public ReadOnlySpan<int> Indices => new ReadOnlySpan<int>(_indices, 0, Count);

        public ReadOnlySpan<float> Values => new ReadOnlySpan<float>(_values, 0, Count);

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // clearArray wipes the contents before the arrays return to the shared pool.
            if (_pooled)
            {
                if (_indices != null)
                {
                    ArrayPool<int>.Shared.Return(_indices, clearArray: true);
                }

                if (_values != null)
                {
                    ArrayPool<float>.Shared.Return(_values, clearArray: true);
                }
            }

            // Swapping in empty arrays and setting _disposed make a second Dispose a no-op, and
            // later reads see an empty vector instead of pool memory.
            _indices = Array.Empty<int>();
            _values = Array.Empty<float>();
            _count = 0;
            _disposed = true;
        }
    }

    /// <summary>
    /// Trained multiclass classifier made of one binary logistic head per
    /// class label.
    /// </summary>
    internal sealed class FirstPrinciplesMulticlassModelData
    {
        public int FeatureCount { get; set; }
        public List<FirstPrinciplesBinaryModel> Models { get; set; } = new List<FirstPrinciplesBinaryModel>();
    }

    /// <summary>
    /// A single binary logistic-regression head trained for one class.
    /// </summary>
    internal sealed class FirstPrinciplesBinaryModel
    {
        public string Label { get; set; } = string.Empty;
        public float[] Weights { get; set; } = Array.Empty<float>();
    }

    /// <summary>
    /// Trained weighted linear regression head.
    /// </summary>
    internal sealed class FirstPrinciplesRegressionModelData
    {
        public int FeatureCount { get; set; }
        public float[] Weights { get; set; } = Array.Empty<float>();
        public float LabelMean { get; set; }
        /// <summary>
        /// Weights predict a standardized target, so a raw score p maps back to target units as
        /// p*LabelStdDev + LabelMean.
        /// </summary>
        public float LabelStdDev { get; set; } = 1f;
    }

    /// <summary>
    /// Thin trainer that wraps a stochastic-gradient-descent (SGD) loop.
    ///
    /// <para>
    /// Every model type shipped here is a tiny generalized linear model
    /// (logistic regression for classification, linear regression for
    /// regression) trained with sample weights.  The knobs are:
    /// </para>
    /// <list type="bullet">
    ///   <item><description><see cref="TrainerOptions.Epochs"/>             -- passes over the data set</description></item>
    ///   <item><description><see cref="TrainerOptions.LearningRate"/>       -- base step size</description></item>
    ///   <item><description><see cref="TrainerOptions.L2"/>                  -- weight-decay strength</description></item>
    /// </list>
    /// </summary>
    internal static class FirstPrinciplesTrainer
    {
        /// <summary>
        /// Per-run settings; a null Random turns off shuffling, so examples are visited in input
        /// order every epoch.
        /// </summary>
        private sealed class TrainerOptions
        {
            public int Epochs { get; set; }
            public double LearningRate { get; set; }
            public double L2 { get; set; }
            public Random Random { get; set; }
        }

        public static FirstPrinciplesMulticlassModelData TrainMulticlass(IReadOnlyList<(FirstPrinciplesFeatureVector Features, string Label, float Weight)> examples, IEnumerable<string> labels, int featureCount, Random random = null)
        {
            if (examples == null || examples.Count == 0)
            {
                throw new ArgumentException("Examples are required", nameof(examples));
            }

            // Blank labels are dropped and labels differing only by case are merged, keeping the
            // first spelling; training matches example labels against these case-insensitively as
            // well.
            var uniqueLabels = labels?
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<string>();

            if (uniqueLabels.Count == 0)
            {
                throw new ArgumentException("At least one label is required", nameof(labels));
            }

            // With step 0.05 and L2 0.001, each update scales a touched non-bias weight by 1 −
            // 0.001·0.05 = 0.99995 before adding the gradient step.
            var options = new TrainerOptions
            {
                Epochs = 300,
                LearningRate = 0.05,
                L2 = 0.001,
                Random = random
            };

            var model = new FirstPrinciplesMulticlassModelData
            {
                FeatureCount = featureCount
            };

            // One-vs-rest: each label gets its own weight array, trained with that label as
            // positive and all others as negative; the same Random is reused, so later heads
            // continue its shuffle sequence.
            foreach (var label in uniqueLabels)
            {
                var weights = new float[featureCount];
                TrainBinaryLogistic(examples, label, weights, options);
                model.Models.Add(new FirstPrinciplesBinaryModel
                {
                    Label = label,
                    Weights = weights
                });
            }

            return model;
        }

        public static FirstPrinciplesRegressionModelData TrainRegression(IReadOnlyList<(FirstPrinciplesFeatureVector Features, float Target, float Weight)> examples, int featureCount, Random random = null)
        {
            if (examples == null || examples.Count == 0)
            {
                throw new ArgumentException("Examples are required", nameof(examples));
            }

            // Targets are standardized with the weighted mean and weighted standard deviation; for
            // targets 2 and 4 at equal weight the mean is 3 and the deviation 1, so 4 is learned
            // as 1.
            double mean = ComputeWeightedMean(examples);
            double variance = ComputeWeightedVariance(examples, mean);
            double stdDev = Math.Sqrt(variance);
            // A near-constant target would make standardization divide by almost zero, so the
            // deviation falls back to 1 and the model learns target − mean.
            if (stdDev < 1e-5)
            {
                stdDev = 1.0;
            }

            // Here a touched non-bias weight is scaled by 1 − 0.0005·0.01 = 0.999995 per update.
            var options = new TrainerOptions
            {
                Epochs = 300,
                LearningRate = 0.01,
                L2 = 0.0005,
                Random = random
            };

            var weights = new float[featureCount];
            TrainLinearRegression(examples, weights, mean, stdDev, options);

            return new FirstPrinciplesRegressionModelData
            {
                FeatureCount = featureCount,
                Weights = weights,
                LabelMean = (float)mean,
                LabelStdDev = (float)stdDev
            };
        }

        private static void TrainBinaryLogistic(IReadOnlyList<(FirstPrinciplesFeatureVector Features, string Label, float Weight)> examples, string positiveLabel, float[] weights, TrainerOptions options)
        {
            if (weights == null)
            {
                throw new ArgumentNullException(nameof(weights));
            }

            Random random = options.Random;
            var order = Enumerable.Range(0, examples.Count).ToArray();
            // Example weights are floored at 0.0001, so zero or negative weights still count
            // slightly and the sums stay positive.
            double positiveWeight = 0.0;
            double negativeWeight = 0.0;
            foreach (var example in examples)
            {
                float weight = Math.Max(0.0001f, example.Weight);
                if (string.Equals(example.Label, positiveLabel, StringComparison.OrdinalIgnoreCase))
                {
                    positiveWeight += weight;
                }
                else
                {
                    negativeWeight += weight;
                }
            }

            double totalWeight = positiveWeight + negativeWeight;
            // Balancing gives each class half the total weight: with positives summing to 10 and
            // negatives to 30, positives are scaled by 40/20 = 2 and negatives by 40/60 ≈ 0.67. If
            // either class is absent, both factors stay 1.
            bool useBalancedClassWeights = positiveWeight > 0.0 && negativeWeight > 0.0;
            double positiveClassWeight = useBalancedClassWeights
                ? totalWeight / (2.0 * positiveWeight)
                : 1.0;
            double negativeClassWeight = useBalancedClassWeights
                ? totalWeight / (2.0 * negativeWeight)
                : 1.0;

            for (int epoch = 0; epoch < options.Epochs; epoch++)
            {
                Shuffle(order, random);
                foreach (int index in order)
                {
                    var example = examples[index];
                    var features = example.Features;
                    // Null or empty vectors are skipped, since they carry no gradient.
                    if (features == null || features.Count == 0)
                    {
                        continue;
                    }

                    // Log-loss gradient: delta = (target − sigmoid(w·x)) × weight, so a positive
                    // example predicted at 0.8 with effective weight 2 pushes by 0.4 along each of
                    // its features.
                    double score = FirstPrinciplesMath.Dot(weights, features);
                    double prediction = FirstPrinciplesMath.Sigmoid(score);
                    double target = string.Equals(example.Label, positiveLabel, StringComparison.OrdinalIgnoreCase) ? 1.0 : 0.0;
                    float weight = Math.Max(0.0001f, example.Weight);
                    double classWeight = useBalancedClassWeights
                        ? (target > 0.5 ? positiveClassWeight : negativeClassWeight)
                        : 1.0;
                    double effectiveWeight = weight * classWeight;
                    double delta = (target - prediction) * effectiveWeight;

                    int[] idx = features.IndicesArray;
                    float[] val = features.ValuesArray;
                    int featureCount = features.Count;

                    // Only features present in this example are updated, so L2 decay touches just
                    // those weights; out-of-range indices and near-zero values are skipped.
                    for (int i = 0; i < featureCount; i++)
                    {
                        int featureIndex = idx[i];
                        if (featureIndex < 0 || featureIndex >= weights.Length)
                        {
                            continue;
                        }

                        float featureValue = val[i];
                        if (Math.Abs(featureValue) < 1e-6f)
                        {
                            continue;
                        }

                        double update = options.LearningRate * delta * featureValue;
                        // Index 0 is the bias and is updated without weight decay.
                        if (featureIndex == 0)
                        {
                            weights[featureIndex] = (float)(weights[featureIndex] + update);
                        }
                        else
                        {
                            weights[featureIndex] = (float)((weights[featureIndex] * (1d - options.L2 * options.LearningRate)) + update);
                        }
                    }
                }
            }
        }

        private static void TrainLinearRegression(IReadOnlyList<(FirstPrinciplesFeatureVector Features, float Target, float Weight)> examples, float[] weights, double mean, double stdDev, TrainerOptions options)
        {
            if (weights == null)
            {
                throw new ArgumentNullException(nameof(weights));
            }

            Random random = options.Random;
            var order = Enumerable.Range(0, examples.Count).ToArray();

            for (int epoch = 0; epoch < options.Epochs; epoch++)
            {
                Shuffle(order, random);
                foreach (int index in order)
                {
                    var example = examples[index];
                    var features = example.Features;
                    if (features == null || features.Count == 0)
                    {
                        continue;
                    }

                    double score = FirstPrinciplesMath.Dot(weights, features);
                    // The residual is taken in standardized units against the raw linear score,
                    // with no link function.
                    double normalizedTarget = (example.Target - mean) / stdDev;
                    float weight = Math.Max(0.0001f, example.Weight);
                    double delta = (normalizedTarget - score) * weight;

                    int[] idx = features.IndicesArray;
                    float[] val = features.ValuesArray;
                    int featureCount = features.Count;

                    for (int i = 0; i < featureCount; i++)
                    {
                        int featureIndex = idx[i];
                        if (featureIndex < 0 || featureIndex >= weights.Length)
                        {
                            continue;
                        }

                        float featureValue = val[i];
                        if (Math.Abs(featureValue) < 1e-6f)
                        {
                            continue;
                        }

                        double update = options.LearningRate * delta * featureValue;
                        if (featureIndex == 0)
                        {
                            weights[featureIndex] = (float)(weights[featureIndex] + update);
                        }
                        else
                        {
                            weights[featureIndex] = (float)((weights[featureIndex] * (1d - options.L2 * options.LearningRate)) + update);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fisher–Yates in-place shuffle; with no Random the order is left unchanged.
        /// </summary>
        private static void Shuffle(int[] indices, Random random)
        {
            if (indices == null || indices.Length == 0 || random == null)
            {
                return;
            }

            for (int i = indices.Length - 1; i > 0; i--)
            {
                // Next(i+1) returns 0..i, so an element may stay in place, and the swap is skipped
                // in that case.
                int swapIndex = random.Next(i + 1);
                if (swapIndex == i)
                {
                    continue;
                }

                ref int left = ref indices[i];
                ref int right = ref indices[swapIndex];
                int temp = left;
                left = right;
                right = temp;
            }
        }

        private static double ComputeWeightedMean(IReadOnlyList<(FirstPrinciplesFeatureVector Features, float Target, float Weight)> examples)
        {
            double totalWeight = 0.0;
            double weightedSum = 0.0;
            foreach (var example in examples)
            {
                float weight = Math.Max(0.0001f, example.Weight);
                weightedSum += example.Target * weight;
                totalWeight += weight;
            }

            // Falls back to the unweighted average when the total weight is not positive.
            if (totalWeight <= 0)
            {
                return examples.Average(e => e.Target);
            }

            return weightedSum / totalWeight;
        }

        private static double ComputeWeightedVariance(IReadOnlyList<(FirstPrinciplesFeatureVector Features, float Target, float Weight)> examples, double mean)
        {
            double totalWeight = 0.0;
            double weightedSq = 0.0;
            foreach (var example in examples)
            {
                float weight = Math.Max(0.0001f, example.Weight);
                double delta = example.Target - mean;
                weightedSq += delta * delta * weight;
                totalWeight += weight;
            }

            if (totalWeight <= 0)
            {
                return examples.Count == 0
                    ? 0.0
                    : examples.Sum(e => Math.Pow(e.Target - mean, 2.0)) / Math.Max(1, examples.Count);
            }

            // Divides by total weight rather than by n−1, giving the population variance.
            return weightedSq / totalWeight;
        }
    }

    /// <summary>
    /// Small collection of scalar routines used by the trainers.
    /// </summary>
    internal static class FirstPrinciplesMath
    {
        public static double Dot(float[] weights, FirstPrinciplesFeatureVector features)
        {
            if (weights == null || features == null || features.Count == 0)
            {
                return 0d;
            }

            int[] idx = features.IndicesArray;
            float[] val = features.ValuesArray;
            int count = features.Count;
            // The loop is bounded by Count and both array lengths; indices outside the weight
            // array add nothing instead of throwing.
            int safeCount = Math.Min(count, Math.Min(idx.Length, val.Length));
            double result = 0d;
            for (int i = 0; i < safeCount; i++)
            {
                int bucket = idx[i];
                if (bucket < 0 || bucket >= weights.Length)
                {
                    continue;
                }
                result += weights[bucket] * val[i];
            }

            return result;
        }

        /// <summary>
        /// Dense dot product over the common length of both arrays.
        /// </summary>
        public static double Dot(float[] weights, float[] features)
        {
            if (weights == null || features == null)
            {
                return 0d;
            }

            int length = Math.Min(weights.Length, features.Length);
            double sum = 0d;
            for (int i = 0; i < length; i++)
            {
                sum += weights[i] * features[i];
            }

            return sum;
        }

        public static double Sigmoid(double value)
        {
            // Branching keeps the Exp argument non-positive so it cannot overflow: for −1000 it
            // computes exp(−1000)/(1+exp(−1000)) ≈ 0 instead of evaluating exp(1000).
            if (value >= 0d)
            {
                double exp = Math.Exp(-value);
                return 1d / (1d + exp);
            }
            else
            {
                double exp = Math.Exp(value);
                return exp / (1d + exp);
            }
        }
    }
}
