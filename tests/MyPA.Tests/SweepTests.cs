/*
 * Tests the mail-sweep learning code, both whole flows and single rules. The flows are a small
 * multiclass model trained from hand-built rows, the count model, the on-disk learning store with
 * its training pass, and model persistence. The single rules cover meeting mail, headers, threads,
 * triage buckets and schedule dates. Tests that use disk each make a uniquely named temp folder
 * and delete it in finally. Store-backed tests build their stores through StoreIn. Most shared
 * data comes from LabelledExamples, Example and Row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MyPA.MachineLearning;
using Xunit;

namespace MyPA.Tests
{
    public class SweepTests
    {
        // --- the jobs --------------------------------------------------------------------

        [Fact]
        public void AMailIsSuggestedAnActionFromItsTextAndHeaders()
        {
            // The model is trained on six rows: three list-style shop mails labelled Delete and
            // three direct questions from people labelled Flag.
            var model = TrainedFirstPrinciplesModel(out var extractor);

            // Neither address appears in the training rows, so the prediction has to come from
            // text and header features. The newsletter row gets List-Unsubscribe and Precedence:
            // bulk with DirectToMe 0. The question row gets In-Reply-To with DirectToMe 1.
            var newsletter = Row("offers@shop.example", "Spring sale: 40% off everything", "Unsubscribe here. View in browser.", listHeaders: true);
            var question = Row("anna@firm.example", "Can you review the budget?", "Please send me your comments by Friday.", listHeaders: false);

            Assert.Equal("Delete", Predict(model, extractor, newsletter));
            Assert.Equal("Flag", Predict(model, extractor, question));
        }

        [Fact]
        public void ATrainingPassLearnsFromStoredDecisionsAndTheScorerUsesIt()
        {
            // Guid format "N" gives 32 hex digits with no hyphens, so each test gets a folder that
            // no other run shares.
            string folder = Path.Combine(Path.GetTempPath(), "sweep-tests-" + Guid.NewGuid().ToString("N"));
            try
            {
                var store = StoreIn(folder);
                // Swept for expired examples just now, so no retention sweep runs beside the pass.
                store.SaveMetadata(new SweepModelMetadata { LastRetentionSweepUtc = DateTime.UtcNow });
                foreach (var example in LabelledExamples())
                {
                    store.AppendExample(example);
                }

                // Blocking on Result runs the pass synchronously inside the test, so any failure
                // surfaces here as an AggregateException.
                var result = new SweepTrainingEngine(store, null).RunAsync(CancellationToken.None).Result;

                Assert.True(result.ModelUpdated);
                // The expected 20 is the ten Delete plus the ten Flag examples appended above.
                Assert.Equal(20, store.LoadMetadata().ExampleCount);
                // A fresh scorer over the same store must pick up the model the pass just wrote.
                // The sender was labelled Flag in every training example, and the None action is
                // only a placeholder label for the query.
                Assert.True(new SweepModelScorer(store, null).TryPredict(
                    Example("boss@firm.example", "Please review the plan", SweepAction.None), out var prediction));
                Assert.Equal(SweepAction.Flag, prediction.Action);
            }
            finally
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void TheModelsAreSavedAndReloadedFromAFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sweep-tests-" + Guid.NewGuid().ToString("N"));
            try
            {
                string aggregates = Path.Combine(folder, "aggregates.json");
                // The aggregates file is written and read back, and the reloaded counts are
                // expected to predict Delete for a sender that was always deleted in training.
                SweepCountModel.Build(LabelledExamples(), null).SaveAggregates(aggregates);
                var reloaded = SweepCountModel.LoadAggregates(aggregates);
                Assert.True(reloaded.TryPredictAction(
                    Example("news@shop.example", "Weekly deals", SweepAction.None),
                    out _, out var action, out _, out _, out _));
                Assert.Equal(SweepAction.Delete, action);

                string actionModel = Path.Combine(folder, "action.bin");
                var trained = TrainedFirstPrinciplesModel(out _);
                // The round trip must keep the order of the heads' labels and the first head's
                // exact weights.
                FirstPrinciplesModelPersistence.Save(actionModel, trained);
                var loaded = FirstPrinciplesModelPersistence.LoadMulticlass(actionModel);
                Assert.Equal(trained.Models.Select(m => m.Label), loaded.Models.Select(m => m.Label));
                Assert.Equal(trained.Models[0].Weights, loaded.Models[0].Weights);
            }
            finally
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void SenderCountsAreRebuiltFromStoredExamplesWhenTheCountFileIsMissing()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sweep-tests-" + Guid.NewGuid().ToString("N"));
            try
            {
                var first = StoreIn(folder);
                first.SaveMetadata(new SweepModelMetadata { LastRetentionSweepUtc = DateTime.UtcNow });
                // Take(6) of the interleaved list gives news, boss, news, boss, news, boss, so
                // three boss examples are stored before the count file goes.
                foreach (var example in LabelledExamples().Take(6))
                {
                    first.AppendExample(example);
                }
                first.LoadExamples();
                // Examples stored by a version that kept no count file.
                File.Delete(first.FrequencyDataPath);

                // A second store over the same folder rebuilds counts from the three stored boss
                // examples, and the append adds one more, which gives the expected 4.
                var second = StoreIn(folder);
                second.AppendExample(Example("boss@firm.example", "One more plan", SweepAction.Flag));

                Assert.Equal(4, second.LoadFrequencyData().GetAddressFrequency("boss@firm.example"));
                second.LoadExamples();
            }
            finally
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }

        // --- rules and error paths they rest on ----------------------------------------

        [Fact]
        public void AModelFileIsRefusedWhenMissingCorruptOrOfTheOtherKind()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sweep-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string regression = Path.Combine(folder, "duration.bin");
                // A regression model is saved so the test can check that loading it as the
                // multiclass kind is refused.
                FirstPrinciplesModelPersistence.Save(regression, new FirstPrinciplesRegressionModelData { FeatureCount = 2, Weights = new[] { 1f, 2f } });
                string corrupt = Path.Combine(folder, "corrupt.json");
                File.WriteAllText(corrupt, "{ not json");

                // Each refusal here is expected as null rather than an exception. That covers the
                // wrong kind, a missing file, and JSON that does not parse.
                Assert.Null(FirstPrinciplesModelPersistence.LoadMulticlass(regression));
                Assert.Equal(new[] { 1f, 2f }, FirstPrinciplesModelPersistence.LoadRegression(regression).Weights);
                Assert.Null(FirstPrinciplesModelPersistence.LoadMulticlass(Path.Combine(folder, "missing.bin")));
                Assert.Null(SweepCountModel.LoadAggregates(corrupt));
                // Saving an object that is not one of the model data types is expected to throw
                // NotSupportedException.
                Assert.Throws<NotSupportedException>(() => FirstPrinciplesModelPersistence.Save(regression, "not a model"));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void TheCountModelDeclinesUntilItHasEnoughExamplesAndActions()
        {
            // Take(14) gives seven Delete and seven Flag examples, so the model has both actions
            // but too few examples. oneAction has twenty examples that are all Delete.
            var tooFew = SweepCountModel.Build(LabelledExamples().Take(14), null);
            var oneAction = SweepCountModel.Build(LabelledExamples().Where(e => e.Action == SweepAction.Delete)
                .Concat(LabelledExamples().Where(e => e.Action == SweepAction.Delete)), null);

            Assert.False(tooFew.IsReady);
            Assert.False(oneAction.IsReady);
            // A model that is not ready must decline to predict instead of returning a guess.
            Assert.False(tooFew.TryPredictAction(Example("boss@firm.example", "Plan", SweepAction.None), out _, out _, out _, out _, out _));
        }

        [Theory]
        [InlineData(SweepLabelSource.Explicit, 2)]
        [InlineData(SweepLabelSource.NegativeFeedback, 2)]
        [InlineData(SweepLabelSource.DerivedArchiveHeuristic, 1)]
        [InlineData(SweepLabelSource.DerivedFlag, 1)]
        public void TheUsersOwnDecisionsCountDoubleArchiveMinedLabelsOnce(SweepLabelSource source, int weight)
        {
            var example = Example("news@shop.example", "Weekly deals", SweepAction.Archive);
            example.LabelSource = source;

            // A single example makes the Archive total equal the weight its label source carries:
            // 2 for explicit or negative-feedback labels and 1 for derived ones.
            Assert.Equal(weight, SweepCountModel.Build(new[] { example }, null).ActionTotals[SweepAction.Archive]);
        }

        [Theory]
        [InlineData("IPM.Note", false, null)]
        [InlineData("IPM.Schedule.Meeting.Request", false, SweepAction.Flag)]
        [InlineData("IPM.Schedule.Meeting.Resp.Pos", false, SweepAction.Archive)]
        [InlineData("IPM.Schedule.Meeting.Canceled", false, SweepAction.Archive)]
        [InlineData("IPM.Schedule.Meeting.Resp.Tent", true, SweepAction.Flag)]
        public void MeetingMailIsSuggestedFromItsMessageClass(string messageClass, bool proposesNewTime, SweepAction? expected)
        {
            // A plain note yields no suggestion (null). A request is flagged, and accepts and
            // cancellations are archived. A tentative reply that proposes a new time is flagged.
            Assert.Equal(expected, MeetingMailRules.ActionForMeetingMessage(messageClass, proposesNewTime));
        }

        [Theory]
        [InlineData("List-Unsubscribe", "<mailto:x@list.example>", true, false, false)]
        [InlineData("Precedence", "bulk", false, true, false)]
        [InlineData("Auto-Submitted", "auto-replied", false, false, true)]
        [InlineData("Auto-Submitted", "no", false, false, false)]
        public void HeadersAreReadIntoHints(string name, string value, bool list, bool bulk, bool autoReplied)
        {
            // The dictionary ignores case, as the one built in Row does. An Auto-Submitted value
            // of "no" must not count as an auto-reply.
            var hints = SweepMailHeaderAnalyzer.Analyze(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [name] = value });

            Assert.Equal(list, hints.HasListManagementHeaders);
            Assert.Equal(bulk, hints.HasPrecedenceBulk);
            Assert.Equal(autoReplied, hints.IsAutoSubmittedAutoReplied);
        }

        [Theory]
        [InlineData(false, false, false, SweepThreadKind.Plain, SweepAction.Archive)]
        [InlineData(true, false, false, SweepThreadKind.Linked, SweepAction.Archive)]
        [InlineData(false, true, true, SweepThreadKind.Task, SweepAction.BackToMe)]
        [InlineData(false, true, false, SweepThreadKind.Task, SweepAction.Archive)]
        public void AThreadIsClassifiedAndGivenItsDefault(bool linkedTask, bool flaggedElsewhere, bool waiting, SweepThreadKind kind, SweepAction defaultAction)
        {
            // The first flag is always in the swept folder. The second entry is either a dated
            // flag elsewhere, carrying the waiting state, or null, so Classify also receives
            // arrays with a null entry.
            var flags = new[]
            {
                new SweepThreadFlag { InSweptFolder = true },
                flaggedElsewhere ? new SweepThreadFlag { IsWaiting = waiting, When = DateTime.Today } : null
            };

            Assert.Equal(kind, SweepThreadRules.Classify(flags, linkedTask));
            // Every case passes newestIsFromSomeoneElse as true. The default is then checked
            // against IsAllowed so a kind never defaults to an action it forbids.
            var chosen = SweepThreadRules.DefaultAction(kind, waiting, newestIsFromSomeoneElse: true);
            Assert.Equal(defaultAction, chosen);
            Assert.True(SweepThreadRules.IsAllowed(kind, waiting, chosen));
        }

        [Fact]
        public void AThreadOnlyOffersTheActionsItsKindAllows()
        {
            // A linked thread may not be flagged, a non-waiting task thread may not go BackToMe,
            // and a plain thread may still be linked to a task.
            Assert.False(SweepThreadRules.IsAllowed(SweepThreadKind.Linked, false, SweepAction.Flag));
            Assert.False(SweepThreadRules.IsAllowed(SweepThreadKind.Task, false, SweepAction.BackToMe));
            Assert.True(SweepThreadRules.IsAllowed(SweepThreadKind.Plain, false, SweepAction.LinkToTask));
        }

        [Theory]
        [InlineData(0.7, TriageBucket.Confident)]
        [InlineData(0.69, TriageBucket.NeedsYou)]
        [InlineData(0.0, TriageBucket.NeedsYou)]
        public void ACardIsGroupedByHowSureItsSuggestionIs(double confidence, TriageBucket bucket)
        {
            // The cases show 0.7 is the inclusive edge: 0.7 is Confident, while 0.69 and zero need
            // the user.
            Assert.Equal(bucket, TriageGrouping.BucketFor(new SweepSuggestion { Confidence = confidence }));
        }

        [Fact]
        public void ADueDateMonthsAheadIsNotTakenForThisMonth()
        {
            var today = DateTime.Today;
            // A due date four months ahead must map to Custom, not to a this-month target.
            Assert.Equal(SweepScheduleTarget.Custom, SweepScheduleHelper.DetermineScheduleTarget(today, today, today.AddMonths(4)));
        }

        // --- data ------------------------------------------------------------------------

        /// <summary>
        /// A store of its own under the folder: the program's one store lives under local app data,
        /// which Mono reads from XDG_DATA_HOME when the store is made.
        /// </summary>
        private static SweepLearningStore StoreIn(string folder)
        {
            // The previous value is restored in finally even when it was unset (null), which
            // removes the variable, so later tests see the environment unchanged.
            string previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            try
            {
                // nonPublic: true lets Activator call the store's non-public parameterless
                // constructor.
                return (SweepLearningStore)Activator.CreateInstance(typeof(SweepLearningStore), nonPublic: true);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            }
        }

        private static List<SweepLearningExample> LabelledExamples()
        {
            var examples = new List<SweepLearningExample>();
            for (int i = 0; i < 10; i++)
            {
                examples.Add(Example("news@shop.example", "Weekly deals and offers " + i, SweepAction.Delete));
                examples.Add(Example("boss@firm.example", "Please review the plan " + i, SweepAction.Flag));
            }
            return examples;
        }

        /// <summary>
        /// Each example gets a fresh EntryId, and the body repeats the subject. For an address with
        /// no '@', IndexOf returns -1, so Substring(0) makes the domain the whole address.
        /// </summary>
        private static SweepLearningExample Example(string sender, string subject, SweepAction action)
        {
            return new SweepLearningExample
            {
                EntryId = Guid.NewGuid().ToString("N"),
                SenderAddress = sender,
                SenderDomain = sender.Substring(sender.IndexOf('@') + 1),
                Subject = subject,
                Body = subject,
                ReceivedTime = DateTime.UtcNow,
                Action = action
            };
        }

        private static SweepTrainingRow Row(string sender, string subject, string body, bool listHeaders)
        {
            // Headers are set to produce one of two profiles: list mail or a reply in a thread.
            // The hint flags are then read back through the analyzer, so the row's header features
            // match what that analyzer reports.
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (listHeaders)
            {
                headers["List-Unsubscribe"] = "<mailto:unsubscribe@" + sender.Substring(sender.IndexOf('@') + 1) + ">";
                headers["Precedence"] = "bulk";
            }
            else
            {
                headers["In-Reply-To"] = "<1@firm.example>";
            }

            var hints = SweepMailHeaderAnalyzer.Analyze(headers);
            return new SweepTrainingRow
            {
                SenderAddress = sender,
                SenderDomain = sender.Substring(sender.IndexOf('@') + 1),
                Subject = subject,
                Body = body,
                DirectToMe = listHeaders ? 0f : 1f,
                HasListManagementHeaders = hints.HasListManagementHeaders ? 1f : 0f,
                HasPrecedenceBulk = hints.HasPrecedenceBulk ? 1f : 0f,
                HasReplyHeaders = hints.HasReplyHeaders ? 1f : 0f
            };
        }

        /// <summary>
        /// Every row has weight 1, and the labels are passed in the order Delete, Flag. The seeded
        /// Random(7) makes training repeat exactly from run to run.
        /// </summary>
        private static FirstPrinciplesMulticlassModelData TrainedFirstPrinciplesModel(out FirstPrinciplesFeatureExtractor extractor)
        {
            extractor = new FirstPrinciplesFeatureExtractor();
            var rows = new List<(FirstPrinciplesFeatureVector, string, float)>();
            string[] shops = { "deals@store.example", "news@brand.example", "hello@travel.example" };
            string[] people = { "tom@firm.example", "sara@client.example", "li@partner.example" };
            foreach (var sender in shops)
            {
                rows.Add((extractor.Extract(Row(sender, "This week's offers", "Unsubscribe at any time.", true)), "Delete", 1f));
            }
            foreach (var sender in people)
            {
                rows.Add((extractor.Extract(Row(sender, "Could you check this?", "Can you reply before the meeting?", false)), "Flag", 1f));
            }
            return FirstPrinciplesTrainer.TrainMulticlass(rows, new[] { "Delete", "Flag" }, extractor.FeatureCount, new Random(7));
        }

        private static string Predict(FirstPrinciplesMulticlassModelData model, FirstPrinciplesFeatureExtractor extractor, SweepTrainingRow row)
        {
            // The extracted feature vector is disposable, so it is released once the heads have
            // scored it.
            using (var features = extractor.Extract(row))
            {
                // Sigmoid only rises, so ranking by it matches ranking by the raw dot product. On
                // a tie, the stable sort keeps the head that comes first in Models.
                return model.Models
                    .OrderByDescending(head => FirstPrinciplesMath.Sigmoid(FirstPrinciplesMath.Dot(head.Weights, features)))
                    .First().Label;
            }
        }
    }
}
