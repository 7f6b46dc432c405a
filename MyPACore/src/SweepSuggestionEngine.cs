/*
 * Turns messages in one Outlook mail folder into suggested triage actions such as delete, archive
 * or flag, each with a confidence, a reason and, for flags, a schedule. CollectSuggestions starts
 * a scan by clearing the per-scan caches, then walks the folder newest first. Mail items go
 * through BuildSuggestion and meeting items through BuildMeetingSuggestion. ClassifyArrival later
 * handles single new items, but only for the folder and store of that scan. BuildSuggestion
 * captures a learning example, reads the conversation, analyses the body and asks the model; it
 * then scores heuristics, combines them with the model's probabilities and lets thread rules
 * override the result. The thread, folder, identity and conversation state is shared across all
 * items of a scan, and every COM object obtained is released in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MyPA.MachineLearning;

namespace MyPA
{
    public sealed class SweepSuggestionEngine : ISweepSuggestionSource
    {
        /// <summary>
        /// Every folder lookup, item lookup and session read goes through this application object.
        /// The constructor rejects null, so no method here checks it before calling Session.
        /// </summary>
        private readonly Microsoft.Office.Interop.Outlook.Application _outlookApp;
        private readonly MyPACore.Properties.Settings _settings;
        /// <summary>
        /// Replaced wholesale by ReloadModel. HasModel and every model call check IsReady, so a
        /// scorer that is not ready leaves the heuristics alone to decide.
        /// </summary>
        private SweepModelScorer _modelScorer;
        /// <summary>
        /// Both sets stay null until EnsureUserMentionsCached first runs. A null _userMentionTokens
        /// is the signal that they still need building; once built they are kept for the life of
        /// the engine.
        /// </summary>
        private HashSet<string> _userIdentifiers;
        private HashSet<string> _userMentionTokens;
        /// <summary>
        /// BeginFullScan sets this back to null, so it is rebuilt from a message of each new scan.
        /// IsUserAddress reads its Identifiers and treats a null identity as matching nothing.
        /// </summary>
        private SweepUserIdentity _userIdentity;
        /// <summary>
        /// Serves both as the fallback flag duration and as the value used when the model predicts
        /// zero or less. Because 2 is itself one of WorkToDoDurations, snapping leaves it
        /// unchanged.
        /// </summary>
        private const int DefaultEmailDurationMinutes = 2;
        private const int DefaultIntensityLevel = 1;
        /// <summary>
        /// Both thresholds are compared inclusively in ApplyHeuristicDecision. A sender with
        /// exactly 6 examples and a flag share of exactly 0.50 already counts as strong evidence.
        /// </summary>
        private const int SenderStrongEvidenceThreshold = 6;
        private const float SenderStrongFlagShareThreshold = 0.50f;
        /// <summary>
        /// Sizes the indicator flag array from the enum's trailing Count member. A new type added
        /// before Count therefore grows the array without any other change here.
        /// </summary>
        private const int BodyIndicatorTypeCount = (int)BodyIndicatorType.Count;
        /// <summary>
        /// Thread-table columns read by ReadThread. RowNumber, RowHex and RowText turn their raw
        /// values into ints and hex strings, and any read failure becomes 0 or null rather than an
        /// exception.
        /// </summary>
        private const string FlagStatusColumn = "http://schemas.microsoft.com/mapi/proptag/0x10900003";
        private const string ParentEntryIdColumn = "http://schemas.microsoft.com/mapi/proptag/0x0E090102";
        private const string SenderSmtpColumn = "http://schemas.microsoft.com/mapi/proptag/0x5D02001F";
        private const string MessageFlagsColumn = "http://schemas.microsoft.com/mapi/proptag/0x0E070003";
        /// <summary>
        /// FlagMarked is compared for equality with the flag-status column. UnsentFlag is tested as
        /// a single bit of the message-flags column, so other bits set beside it do not change the
        /// outcome.
        /// </summary>
        private const int FlagMarked = 2;
        private const int UnsentFlag = 8;
        /// <summary>
        /// Allowed task lengths in minutes, in ascending order. ClampToWorkDurations snaps every
        /// duration to one of these, and the first entry is the result for zero or negative input.
        /// </summary>
        private static readonly int[] WorkToDoDurations = { 1, 2, 5, 10, 15, 20, 30, 45, 60, 120 };
        private static readonly System.Text.RegularExpressions.Regex MentionRegex =
            new System.Text.RegularExpressions.Regex(@"@([a-z0-9][a-z0-9._-]*)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// Matched by ContainsAny against the sender address and display name joined by a space.
        /// The spaced forms catch display names, and the joined and hyphenated forms catch
        /// addresses.
        /// </summary>
        private static readonly string[] AutomatedSenderIndicators =
        {
            "no-reply",
            "noreply",
            "no reply",
            "donotreply",
            "do-not-reply",
            "do not reply",
            "mailer-daemon"
        };

        /// <summary>
        /// Substring matches against the same sender text. A hit adds 2.5 to Delete and also counts
        /// as a strong automation signal, which blocks every personal-signal bonus.
        /// </summary>
        private static readonly string[] KnownEmailServiceProviders =
        {
            "mailchimp",
            "sendgrid",
            "constantcontact",
            "salesforce",
            "marketo",
            "braze",
            "klaviyo",
            "campaign-monitor",
            "campaignmonitor",
            "mailerlite",
            "hubspot",
            "substack"
        };

        /// <summary>
        /// 'info@' and 'info-' catch address prefixes, and 'infomail' catches either part of the
        /// sender text. These markers are ignored when the sender has strong flag evidence.
        /// </summary>
        private static readonly string[] InfoSenderIndicators =
        {
            "info@",
            "information@",
            "infomail",
            "info-"
        };

        /// <summary>
        /// Matched as substrings of the lowercased subject. Any subject containing 'order',
        /// 'delivery' or 'dispatch' is therefore treated as transactional: Delete gains 2.3, Flag
        /// loses 0.6, and personal bonuses are blocked.
        /// </summary>
        private static readonly string[] OrderPaymentSubjectIndicators =
        {
            "dispatch",
            "dispatched",
            "dispatch notice",
            "shipment",
            "shipping update",
            "shipping notice",
            "delivery update",
            "delivery",
            "delivered",
            "order confirmation",
            "order confirmed",
            "order",
            "order update",
            "order number",
            "your order",
            "payment confirmation",
            "payment received",
            "payment receipt",
            "payment processed",
            "auto-confirm",
            "autoconfirm",
            "auto confirm",
            "transaction receipt"
        };

        /// <summary>
        /// Each entry ends in '@', so it only matches an address whose local part ends with that
        /// text. For example, 'myorders@' also matches 'orders@'.
        /// </summary>
        private static readonly string[] OrderPaymentSenderIndicators =
        {
            "dispatch@",
            "orders@",
            "order@",
            "payments@",
            "payment@",
            "billing@",
            "accounts@",
            "accounting@",
            "auto-confirm@",
            "autoconfirm@",
            "service@",
            "services@",
            "customer.service@",
            "customerservice@"
        };

        /// <summary>
        /// Role addresses that count as automated notices. Like the info and newsletter markers,
        /// they are suppressed when the sender has strong flag evidence.
        /// </summary>
        private static readonly string[] AutomatedRoleSenderIndicators =
        {
            "invitations@",
            "invitation@",
            "invite@",
            "invites@",
            "receipts@",
            "receipt@",
            "ereceipt@",
            "e-receipt@",
            "donate@",
            "donation@",
            "donations@",
            "giving@",
            "give@",
            "fundraising@",
            "members@",
            "membership@",
            "member@",
            "thanks@",
            "thankyou@",
            "thank-you@",
            "connections@",
            "social@",
            "digest@",
            "digests@"
        };

        private static readonly string[] InformationalIndicators =
        {
            "status",
            "update",
            "digest",
            "report",
            "newsletter"
        };

        /// <summary>
        /// First of the schedule keyword groups read by DetectKeywordTarget. The first group with a
        /// substring hit in the subject or preview decides the target.
        /// </summary>
        private static readonly string[] TodayScheduleIndicators =
        {
            "today",
            "eod",
            "end of day",
            "close of business",
            "cob",
            "close of play"
        };

        private static readonly string[] ByTomorrowIndicators =
        {
            "by tomorrow",
            "before tomorrow",
            "end of tomorrow"
        };

        private static readonly string[] NextDayIndicators =
        {
            "tomorrow",
            "next working day",
            "next business day",
            "next day"
        };

        private static readonly string[] ThisWeekIndicators =
        {
            "this week",
            "by friday",
            "by fri",
            "end of week",
            "end of this week",
            "eow",
            "by eow"
        };

        /// <summary>
        /// 'week of' maps to NextWeek whichever week follows it in the text.
        /// </summary>
        private static readonly string[] NextWeekIndicators =
        {
            "next week",
            "week of",
            "coming week"
        };

        private static readonly string[] NextWeekDeadlineIndicators =
        {
            "end of next week",
            "by next week",
            "by end of next week",
            "next friday",
            "next fri"
        };

        /// <summary>
        /// Every month phrase, including 'next month', maps to ThisMonth.
        /// </summary>
        private static readonly string[] MonthIndicators =
        {
            "this month",
            "next month",
            "end of month",
            "month end",
            "eom",
            "by month end",
            "by end of month"
        };

        /// <summary>
        /// Matched only against the sender address, not the display name. Short entries such as
        /// 'news' or 'hello' hit any address that contains them anywhere.
        /// </summary>
        private static readonly string[] NewsletterAddressIndicators =
        {
            "newsletter",
            "news",
            "updates",
            "notifications",
            "marketing",
            "sales",
            "contactus",
            "hello"
        };

        /// <summary>
        /// Together with SystemNotificationSenderIndicators, these mark a system notice. That adds
        /// 2.6 to Delete, takes 0.8 off Archive and Flag, and marks the message as automated.
        /// </summary>
        private static readonly string[] MailboxNoticeSubjectIndicators =
        {
            "mailbox is almost full",
            "mailbox almost full",
            "mailbox is nearly full",
            "mailbox nearly full",
            "mailbox is full",
            "mailbox full",
            "mailbox size limit",
            "mailbox storage",
            "over your mailbox",
            "your mailbox is over",
            "approaching the storage limit",
            "storage limit for your mailbox",
            "mailbox quota",
            "quota exceeded"
        };

        private static readonly string[] SystemNotificationSenderIndicators =
        {
            "microsoft outlook",
            "microsoftexchange",
            "microsoft exchange",
            "system administrator",
            "postmaster"
        };

        /// <summary>
        /// Compared as whole tokens with the first eight words of the body by
        /// IsAddressedToUserByName. Seeing one of them lets the user's name appear anywhere in that
        /// window.
        /// </summary>
        private static readonly string[] GreetingWords =
        {
            "dear",
            "hi",
            "hello",
            "hey",
            "hiya",
            "greetings",
            "morning",
            "afternoon",
            "evening"
        };

        /// <summary>
        /// These phrases serve both subject and body. The subject is checked by substring, while
        /// the body is checked by consecutive whole words built by BuildIndicatorTokens, so
        /// 'opt-out' and 'opt out' both become the words 'opt out'.
        /// </summary>
        private static readonly string[] DeleteIndicatorPhrases =
        {
            "unsubscribe",
            "no longer wish",
            "newsletter",
            "news bulletin",
            "news update",
            "mailing list",
            "opt out",
            "opt-out",
            "optout",
            "circular",
            "manage preferences",
            "manage your preferences",
            "subscription preferences",
            "manage subscription",
            "update your preferences",
            "view this email in your browser",
            "view this email online",
            "trouble viewing this email",
            "stop receiving these emails",
            "stop receiving emails from",
            "email not displaying correctly",
            "email preferences",
            "privacy policy",
            "notification preferences",
            "image attachments aren't displayed",
            "update subscription"
        };

        /// <summary>
        /// Checked in the body only, never the subject. A hit adds 2.0 to Delete and stops a body
        /// date from becoming the due date.
        /// </summary>
        private static readonly string[] UnsubscribeIndicatorPhrases =
        {
            "unsubscribe",
            "manage preferences",
            "manage subscription",
            "update subscription",
            "opt out",
            "stop receiving",
            "safeunsubscribe",
            "remove me",
            "email preferences",
            "subscription preferences",
            "this message was sent"
        };

        /// <summary>
        /// A hit in the subject or the body adds 1.2 to Delete. 'bulletin' in the subject scores
        /// again through the separate bulletin check.
        /// </summary>
        private static readonly string[] CircularIndicatorPhrases =
        {
            "circular",
            "bulletin",
            "mass mail",
            "distribution list"
        };

        /// <summary>
        /// A hit in the subject or the body adds 2.4 to Delete.
        /// </summary>
        private static readonly string[] RegisteredFooterIndicatorPhrases =
        {
            "registered office",
            "registered address",
            "company registration number",
            "company number",
            "company no",
            "registered in england",
            "registered in scotland",
            "registered in wales",
            "registered in northern ireland"
        };

        /// <summary>
        /// A hit, or an auto-replied header on the example, adds 3.6 to Delete, takes 1.5 off Flag
        /// and 0.5 off Archive, and marks the message as automated.
        /// </summary>
        private static readonly string[] OutOfOfficeIndicatorPhrases =
        {
            "out of office",
            "out-of-office",
            "automatic reply",
            "auto reply",
            "autoreply",
            "away from the office"
        };

        /// <summary>
        /// End-of-day wording counts as an action indicator, which makes a chosen flag urgent for
        /// scheduling. It also sets the target to Today when none is set yet.
        /// </summary>
        private static readonly string[] EodIndicatorPhrases =
        {
            "eod",
            "end of day",
            "close of business",
            "cob",
            "close of play"
        };

        /// <summary>
        /// A subject substring or body word sequence from this list only feeds the urgency input
        /// for scheduling. It never changes the action scores directly.
        /// </summary>
        private static readonly string[] FlagIndicatorPhrases =
        {
            "action required",
            "please review",
            "asap",
            "urgent",
            "deadline",
            "could you",
            "please can",
            "follow up",
            "follow-up"
        };

        /// <summary>
        /// Checked by substring in the subject and in the example body. It only counts when the
        /// user is addressed directly and no bulk sign is present; a hit then adds 2.5 to Flag.
        /// </summary>
        private static readonly string[] ActionRequiredIndicators =
        {
            "action required",
            "action needed",
            "your action",
            "response required",
            "response requested",
            "reply required",
            "please sign",
            "signature required",
            "requires your signature",
            "sign and return",
            "e-sign",
            "esign",
            "docusign",
            "please approve",
            "approval required",
            "approval needed",
            "awaiting your approval",
            "pending your approval",
            "requires your approval",
            "your approval is",
            "review requested",
            "requires your review",
            "please review and",
            "awaiting your",
            "pending your",
            "assigned to you",
            "has been assigned to you",
            "needs your",
            "requires your",
            "please complete",
            "please respond",
            "your sign-off",
            "sign off required"
        };

        /// <summary>
        /// A hit from these raises Archive by 1.5. Hold itself keeps its starting score.
        /// </summary>
        private static readonly string[] HoldIndicatorPhrases =
        {
            "receipt",
            "invoice",
            "statement",
            "policy",
            "ticket",
            "booking",
            "confirmation",
            "reference"
        };

        /// <summary>
        /// Static fields initialise in textual order. BodyIndicatorTokens must come before
        /// BodyIndicatorLookup, which reads it, and both must follow the phrase arrays they read,
        /// or start-up would see nulls.
        /// </summary>
        private static readonly IndicatorToken[] BodyIndicatorTokens = BuildIndicatorTokens();
        private static readonly Dictionary<string, IndicatorToken[]> BodyIndicatorLookup = BuildIndicatorLookup();
        private static readonly System.Text.RegularExpressions.Regex SentenceSplitRegex =
            new System.Text.RegularExpressions.Regex(@"(?<=[\.!?])\s+", System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// Finds numeric and month-name date shapes. A match is only a candidate; TryParseDate
        /// decides whether it is a real date. IgnorePatternWhitespace allows the spread-out layout
        /// and the trailing '#' notes.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex DateCandidateRegex = new System.Text.RegularExpressions.Regex(
            @"\b(
        \d{1,2}[/-]\d{1,2}(?:[/-]\d{2,4})? |                # 09/10/2025 or 09-10-2025
        \d{4}-\d{1,2}-\d{1,2} |                            # 2025-10-09
        (?:jan(?:uary)?|feb(?:ruary)?|mar(?:ch)?|apr(?:il)?|may|jun(?:e)?|jul(?:y)?|aug(?:ust)?|sept(?:ember)?|sep(?:tember)?|oct(?:ober)?|nov(?:ember)?|dec(?:ember)?)\.?\s+\d{1,2}(?:st|nd|rd|th)?(?:,\s*\d{2,4})? | # October 9, 2025
        \d{1,2}(?:st|nd|rd|th)?\s+(?:jan(?:uary)?|feb(?:ruary)?|mar(?:ch)?|apr(?:il)?|may|jun(?:e)?|jul(?:y)?|aug(?:ust)?|sept(?:ember)?|sep(?:tember)?|oct(?:ober)?|nov(?:ember)?|dec(?:ember)?)(?:,)?(?:\s+\d{4})? # 9 October 2025 or 6 Oct
    )\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace);
        /// <summary>
        /// TryParseDate tries these in this order, and the first culture that parses a candidate
        /// wins.
        /// </summary>
        private static readonly System.Globalization.CultureInfo[] DateParsingCultures =
        {
            System.Globalization.CultureInfo.CurrentCulture,
            new System.Globalization.CultureInfo("en-US"),
            new System.Globalization.CultureInfo("en-GB"),
            System.Globalization.CultureInfo.InvariantCulture
        };

        public SweepSuggestionEngine(Microsoft.Office.Interop.Outlook.Application outlookApp, MyPACore.Properties.Settings settings)
        {
            _outlookApp = outlookApp ?? throw new ArgumentNullException(nameof(outlookApp));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // Loads the model at construction, so HasModel gives a meaningful answer as soon as
            // the engine exists.
            ReloadModel();
        }

        // ----- Thread and conversation state -------------------------------
        //
        // Caches that are cleared when a new scan begins: what a conversation contains,
        // which store folders are ignored, and where a store keeps its sent items. The
        // session records the conversations already offered and groups arrivals into them.
        private readonly Dictionary<string, ThreadRead> _threadCache = new Dictionary<string, ThreadRead>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by store id. Each set holds entry ids of folders whose messages are left out when
        /// a thread is read.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _ignoredFolderIdsByStore = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _sentFolderEntryIdByStore = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Reset with the folder and store of each scan. Entries for conversations are removed
        /// again through ForgetSuggestion.
        /// </summary>
        private readonly SweepConversationSession _conversationSession = new SweepConversationSession();

        /// <summary>
        /// One reading of a conversation, shared through the cache by every message in it during a
        /// scan. ApplyThreadState adds its entries into each suggestion's own lists.
        /// </summary>
        private sealed class ThreadRead
        {
            /// <summary>
            /// True only when another message in the conversation was sent by the user or lies in
            /// the store's sent folder.
            /// </summary>
            public bool UserInThread;
            /// <summary>
            /// After ReadFlagStatuses runs, this holds only marked flags that are not completed.
            /// </summary>
            public readonly List<SweepThreadFlag> Flags = new List<SweepThreadFlag>();
            /// <summary>
            /// Distinct link keys, compared case-insensitively, read from the custom task and
            /// appointment columns of the thread table.
            /// </summary>
            public readonly List<string> LinkedTaskKeys = new List<string>();
            public readonly List<string> LinkedAppointmentKeys = new List<string>();
        }

        /// <summary>
        /// Clears every per-scan cache so that folder and identity data from an earlier scan or
        /// store are not reused.
        /// </summary>
        private void BeginFullScan(string folderEntryId, string storeId)
        {
            // Thread entries record participation and InSweptFolder against the previous scan's
            // folder and identity, so they must not survive into a new scan.
            _threadCache.Clear();
            _ignoredFolderIdsByStore.Clear();
            // With the identity reset, IsUserAddress returns false for every address until
            // BuildSuggestion has built it again.
            _userIdentity = null;
            _sentFolderEntryIdByStore.Clear();
            // Records the folder and store that later arrivals must match.
            _conversationSession.Reset(folderEntryId, storeId);
        }

        /// <summary>
        /// Replaces the scorer without clearing any cache. Suggestions already built keep the
        /// values the previous model gave them.
        /// </summary>
        public void ReloadModel()
        {
            _modelScorer = new SweepModelScorer(SweepLearningStore.Instance, _settings);
        }

        public bool HasModel => _modelScorer != null && _modelScorer.IsReady;

        /// <summary>
        /// Shortcut for a scan with no progress, no cancellation and no exclusions.
        /// </summary>
        public IList<SweepSuggestion> CollectSuggestions(string folderEntryId, string storeId, int maxItems = 50, bool useModel = true)
        {
            // Passes CancellationToken.None, so this overload always runs until maxItems, the
            // overflow budget or the end of the folder.
            return CollectSuggestions(folderEntryId, storeId, maxItems, null, System.Threading.CancellationToken.None, useModel, null);
        }

        /// <param name="excludeEntryIds">
        /// Entry ids of messages to leave out of this scan.
        /// </param>
        public IList<SweepSuggestion> CollectSuggestions(
            string folderEntryId,
            string storeId,
            int maxItems,
            IProgress<SweepProgress> progress,
            System.Threading.CancellationToken cancellationToken,
            bool useModel = true,
            ISet<string> excludeEntryIds = null)
        {
            // Every early exit returns this empty list, never null.
            var suggestions = new List<SweepSuggestion>();
            // A zero or negative limit, or a missing folder id, returns before BeginFullScan. The
            // previous scan's caches and session therefore stay in place.
            if (maxItems <= 0 || string.IsNullOrEmpty(folderEntryId))
            {
                return suggestions;
            }

            // Caches are cleared before the folder is opened. Even a failed open leaves the
            // session pointing at the requested folder and store.
            BeginFullScan(folderEntryId, storeId);
            Microsoft.Office.Interop.Outlook.MAPIFolder folder = null;
            Microsoft.Office.Interop.Outlook.Items items = null;
            try
            {
                folder = string.IsNullOrEmpty(storeId)
                    ? _outlookApp.Session.GetFolderFromID(folderEntryId)
                    : _outlookApp.Session.GetFolderFromID(folderEntryId, storeId);

                // Folders whose default item type is not mail, such as calendars, give an empty
                // list.
                if (folder == null || folder.DefaultItemType != Microsoft.Office.Interop.Outlook.OlItemType.olMailItem)
                {
                    return suggestions;
                }

                items = folder.Items;
                // Sorting by received time descending makes the first maxItems the newest
                // messages.
                items.Sort("[ReceivedTime]", true);
                items.IncludeRecurrences = false;

                // scanned counts the suggestions that use up the limit. total is the progress
                // denominator and grows if more items end up listed than first expected.
                int scanned = 0;
                // Example: maxItems 50 with a folder of 12 items gives total 12, while a folder of
                // 300 items gives 50.
                int total = Math.Min(maxItems, Math.Max(0, items.Count));
                string label = "Scanning " + folder.Name;
                if (progress != null)
                {
                    progress.Report(new SweepProgress(label, scanned, total));
                }

                // Once the list is full, messages from conversations already shown are still
                // folded in; messages from other conversations are skipped, up to this many.
                int overflowBudget = Math.Max(200, maxItems * 3);
                // Example: maxItems 50 gives max(200, 150) = 200, so up to 200 unrelated messages
                // past the limit are skipped before the loop breaks. maxItems 100 gives 300.
                int overflow = 0;

                // Enumerating Items yields mixed objects. Mail and meeting items are classified,
                // and anything else is only released.
                foreach (var raw in items)
                {
                    // Cancellation is checked once per item and reaches the caller as an
                    // OperationCanceledException. The finally blocks still release the current
                    // item, the items collection and the folder.
                    cancellationToken.ThrowIfCancellationRequested();

                    if (raw is Microsoft.Office.Interop.Outlook.MailItem mail)
                    {
                        try
                        {
                            // Items with no recipient name or no entry id cannot be acted on later
                            // and are skipped.
                            if (mail.ReceivedByName == null ||
                                string.IsNullOrEmpty(mail.EntryID))
                            {
                                continue;
                            }
                            // Exclusion is checked before grouping, so an excluded message neither
                            // appears in the list nor starts a conversation in the session.
                            if (excludeEntryIds != null && excludeEntryIds.Contains(mail.EntryID))
                            {
                                continue;
                            }
                            // Read before BuildSuggestion so that the overflow test can skip a
                            // message without the cost of building a suggestion.
                            string conversationId = GetConversationId(mail);
                            bool folds = _conversationSession.IsTracking(conversationId);
                            // Past the limit only follow-ups to conversations already tracked are
                            // kept; other messages count against the overflow budget.
                            if (scanned >= maxItems && !folds)
                            {
                                if (++overflow > overflowBudget)
                                {
                                    break;
                                }
                                continue;
                            }
                            // A meeting notice carries its own default action, resolved before the
                            // suggestion is built.
                            var forcedMeetingAction = GetMeetingItemDefaultAction(mail);
                            // The body analysis is discarded here. Meeting notices sent as mail
                            // carry their forced action into the builder, which then skips thread
                            // reading.
                            var suggestion = BuildSuggestion(
                                mail,
                                useModel,
                                out _,
                                forcedMeetingAction);
                            // Grouping can absorb a message into an existing conversation; a false
                            // result means it was folded and is not listed separately.
                            if (!forcedMeetingAction.HasValue &&
                                !ProcessConversationGrouping(suggestion, conversationId))
                            {
                                continue;
                            }
                            if (scanned >= maxItems && string.IsNullOrEmpty(conversationId))
                            {
                                // A message without a conversation id cannot be grouped with others.
                                continue;
                            }
                            suggestions.Add(suggestion);
                            // scanned never rises above maxItems for folded mail, so folded
                            // follow-ups do not use up the limit.
                            if (scanned < maxItems)
                            {
                                scanned++;
                            }
                            if (scanned > total)
                            {
                                total = scanned;
                            }
                            if (progress != null)
                            {
                                progress.Report(new SweepProgress(label, Math.Min(scanned, maxItems), total));
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure anywhere in classifying a message produces a flagged error
                            // suggestion instead. While the limit allows, the message is still
                            // shown for manual review.
                            Logger.LogError("Failed to process Smart Sweep email.", ex);
                            var fallback = BuildErrorSuggestion(mail, storeId);
                            // Unlike folded follow-ups, error suggestions count toward the limit
                            // and are dropped once it is reached.
                            if (fallback != null && scanned < maxItems)
                            {
                                suggestions.Add(fallback);
                                scanned++;
                                total = Math.Max(total, scanned);
                                if (progress != null)
                                {
                                    progress.Report(new SweepProgress(label, Math.Min(scanned, maxItems), total));
                                }
                            }
                        }
                        finally
                        {
                            // Each mail item is released at once; keeping COM items alive across a
                            // large folder would hold Outlook objects for the whole scan.
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(mail);
                        }
                    }
                    else if (raw is Microsoft.Office.Interop.Outlook.MeetingItem meeting)
                    {
                        try
                        {
                            // Meeting items are not folded, so past the limit they are simply
                            // skipped.
                            if (scanned >= maxItems)
                            {
                                continue;
                            }

                            string meetingEntryId = null;
                            // If the entry id cannot be read, the item cannot be matched against
                            // the exclusions but is still considered.
                            try { meetingEntryId = meeting.EntryID; } catch { }
                            if (excludeEntryIds != null &&
                                !string.IsNullOrEmpty(meetingEntryId) &&
                                excludeEntryIds.Contains(meetingEntryId))
                            {
                                continue;
                            }

                            // Only meeting items with a rule-defined action are offered; others
                            // are dropped.
                            var meetingAction = MeetingActionFor(meeting);
                            if (!meetingAction.HasValue)
                            {
                                continue;
                            }

                            var meetingSuggestion = BuildMeetingSuggestion(meeting, meetingAction.Value, storeId);
                            if (meetingSuggestion == null || string.IsNullOrEmpty(meetingSuggestion.EntryId))
                            {
                                continue;
                            }

                            // Meeting suggestions bypass conversation grouping and always count
                            // toward the limit.
                            suggestions.Add(meetingSuggestion);
                            scanned++;
                            if (scanned > total)
                            {
                                total = scanned;
                            }
                            if (progress != null)
                            {
                                progress.Report(new SweepProgress(label, Math.Min(scanned, maxItems), total));
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError("Failed to process Smart Sweep meeting item.", ex);
                        }
                        finally
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(meeting);
                        }
                    }
                    else if (raw != null && System.Runtime.InteropServices.Marshal.IsComObject(raw))
                    {
                        // Other COM items are released without being classified. Non-COM objects
                        // are left alone.
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(raw);
                    }
                }

                // scanned cannot exceed maxItems, because every increment is guarded by the limit.
                // This final report therefore never shows more than the limit.
                if (scanned > total)
                {
                    total = scanned;
                }
                if (progress != null)
                {
                    progress.Report(new SweepProgress(label, scanned, total));
                }
            }
            finally
            {
                // The items collection is released before its folder.
                if (items != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(items);
                }
                if (folder != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(folder);
                }
            }

            return suggestions;
        }

        // Whether an item is filed in the given folder. A failure to reach its parent counts as not.
        private bool IsInFolder(object item, string folderEntryId)
        {
            if (item == null || string.IsNullOrEmpty(folderEntryId)) return false;
            Microsoft.Office.Interop.Outlook.MAPIFolder parent = null;
            try
            {
                // Only mail and meeting items have their parent read. Any other item type is
                // treated as not in the folder.
                if (item is Microsoft.Office.Interop.Outlook.MailItem m) parent = m.Parent as Microsoft.Office.Interop.Outlook.MAPIFolder;
                else if (item is Microsoft.Office.Interop.Outlook.MeetingItem mt) parent = mt.Parent as Microsoft.Office.Interop.Outlook.MAPIFolder;
                string id = parent?.EntryID;
                if (string.IsNullOrEmpty(id)) return false;
                if (string.Equals(id, folderEntryId, StringComparison.OrdinalIgnoreCase)) return true;
                // Entry ids of one folder can differ in form, so a direct comparison is followed
                // by Outlook's own comparison.
                return _outlookApp.Session.CompareEntryIDs(id, folderEntryId);
            }
            catch (Exception ex) { Logger.LogVerbose("Triage: could not tell which folder an arrival is in: " + ex.Message); return false; }
            finally
            {
                if (parent != null && System.Runtime.InteropServices.Marshal.IsComObject(parent))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(parent);
            }
        }

        /// <summary>
        /// Classifies one item that has just arrived in <paramref name="folderEntryId"/>, reloading it
        /// from the store by its entry id and store id.
        /// </summary>
        /// <remarks>
        /// Items filed in another folder are turned away. A mail item in a conversation already
        /// shown is folded into that conversation; meeting notices are returned on their own.
        /// </remarks>
        public SweepArrival ClassifyArrival(string folderEntryId, string storeId, string entryId, bool useModel = true)
        {
            if (string.IsNullOrEmpty(entryId) || string.IsNullOrEmpty(folderEntryId))
            {
                return null;
            }
            // Arrivals are only accepted for the folder and store of the current scan session.
            if (!_conversationSession.Matches(folderEntryId, storeId))
            {
                return null;
            }

            object raw = null;
            try
            {
                raw = string.IsNullOrEmpty(storeId)
                    ? _outlookApp.Session.GetItemFromID(entryId)
                    : _outlookApp.Session.GetItemFromID(entryId, storeId);

                // The folder check runs before any type test. An item filed elsewhere is turned
                // away whatever its type.
                if (!IsInFolder(raw, folderEntryId))
                {
                    Logger.LogVerbose("Triage: an arrival from another folder was turned away.");
                    return null;
                }

                if (raw is Microsoft.Office.Interop.Outlook.MailItem mail)
                {
                    try
                    {
                        // Uses the same skip rule as the scan loop, so an arrival that the scan
                        // would ignore is ignored here too.
                        if (mail.ReceivedByName == null || string.IsNullOrEmpty(mail.EntryID))
                        {
                            return null;
                        }

                        string conversationId = GetConversationId(mail);
                        var forcedMeetingAction = GetMeetingItemDefaultAction(mail);
                        if (!string.IsNullOrEmpty(conversationId))
                        {
                            // Drops the cached conversation so the new message is read fresh with
                            // its thread.
                            _threadCache.Remove(conversationId);
                        }
                        var suggestion = BuildSuggestion(mail, useModel, out _, forcedMeetingAction);
                        if (suggestion == null || string.IsNullOrEmpty(suggestion.EntryId))
                        {
                            return null;
                        }

                        if (forcedMeetingAction.HasValue)
                        {
                            // Meeting notices are not grouped into conversations.
                            return new SweepArrival(suggestion, null, false);
                        }

                        // Unlike the scan, an arrival is registered with no list limit. The
                        // session decides whether it joins a conversation already shown, and Peer
                        // names that conversation's suggestion.
                        var placement = _conversationSession.RegisterArrival(suggestion, conversationId);
                        return new SweepArrival(suggestion, placement.Peer, placement.Folded);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("Failed to classify an arriving Smart Sweep email.", ex);
                        // A failure still yields the flagged error suggestion, which is never
                        // grouped into a conversation.
                        var fallback = BuildErrorSuggestion(mail, storeId);
                        return fallback == null ? null : new SweepArrival(fallback, null, false);
                    }
                }
                // Meeting items go straight to the rule table, with no exclusion check or
                // grouping.
                if (raw is Microsoft.Office.Interop.Outlook.MeetingItem meeting)
                {
                    var action = MeetingActionFor(meeting);
                    if (!action.HasValue)
                    {
                        return null;
                    }

                    var suggestion = BuildMeetingSuggestion(meeting, action.Value, storeId);
                    return suggestion == null || string.IsNullOrEmpty(suggestion.EntryId)
                        ? null
                        : new SweepArrival(suggestion, null, false);
                }

                // Any other item type yields no arrival.
                return null;
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to resolve an arriving Smart Sweep item.", ex);
                return null;
            }
            finally
            {
                if (raw != null && System.Runtime.InteropServices.Marshal.IsComObject(raw))
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(raw);
                }
            }
        }

        public void ForgetSuggestion(string entryId)
        {
            _conversationSession.Forget(entryId);
        }

        private static SweepSuggestion BuildErrorSuggestion(Microsoft.Office.Interop.Outlook.MailItem mail, string storeId)
        {
            if (mail == null)
            {
                return null;
            }

            try
            {
                // Flag with confidence 1.0 keeps a message that failed to process in front of the
                // user for review rather than suggesting archive or delete.
                var suggestion = new SweepSuggestion
                {
                    EntryId = SafeGet(() => mail.EntryID, string.Empty),
                    StoreId = storeId,
                    ConversationId = SafeGet(() => mail.ConversationID, string.Empty),
                    Subject = SafeGet(() => mail.Subject, "(Unable to read subject)"),
                    SenderName = SafeGet(() => mail.SenderName, string.Empty),
                    SenderAddress = SafeGet(() => mail.SenderEmailAddress, string.Empty),
                    ToLine = SafeGet(() => mail.To, string.Empty),
                    CcLine = SafeGet(() => mail.CC, string.Empty),
                    ReceivedTime = SafeGet(() => mail.ReceivedTime, DateTime.MinValue),
                    HasAttachments = SafeGet(() => mail.Attachments?.Count > 0, false),
                    AttachmentCount = SafeGet(() => mail.Attachments?.Count ?? 0, 0),
                    SuggestedAction = SweepAction.Flag,
                    Confidence = 1.0,
                    Reason = "Error while processing message. Review manually.",
                    TriggeredRule = "processing-error"
                };

                // A read state that cannot be read counts as unread.
                bool unread = SafeGet(() => mail.UnRead, true);
                suggestion.IsRead = !unread;
                return suggestion;
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to build Smart Sweep error suggestion.", ex);
                return null;
            }
        }

        /// <summary>
        /// True when the message starts or stays a separate suggestion; false when it was folded
        /// into a conversation already offered.
        /// </summary>
        private bool ProcessConversationGrouping(SweepSuggestion suggestion, string conversationId)
        {
            return _conversationSession.RegisterScanned(suggestion, conversationId);
        }

        /// <summary>
        /// Records the people on a message as contacts, skipping automated mail and entries without
        /// a key.
        /// </summary>
        private static void ObservePeople(MyPA.MachineLearning.SweepLearningExample example)
        {
            // Planner.Singleton may be null, and then nothing is recorded.
            var book = Planner.Singleton?.Contacts;
            if (book == null || example?.People == null || example.People.Count == 0
                || example.SenderIsAutomated)
            {
                // People on automated mail are not recorded as contacts.
                return;
            }
            // Entries with a null key are dropped. Each observation carries the message's store
            // and received time along with the person's names.
            book.Observe(example.People
                .Where(p => p?.Key != null)
                .Select(p => new MyPA.Contacts.ContactObservation(
                    p.Key, p.DisplayName, example.StoreId,
                    example.ReceivedTime, p.AlsoKnownAs))
                .ToList());
        }

        /// <summary>
        /// Builds a full suggestion: captures the learning example, reads the thread, analyses the
        /// body, asks the model, then applies either the forced meeting action or the heuristics
        /// and thread rules.
        /// </summary>
        private SweepSuggestion BuildSuggestion(
            Microsoft.Office.Interop.Outlook.MailItem mail,
            bool useModel,
            out BodyAnalysis bodyAnalysis,
            SweepAction? forcedAction = null)
        {
            // To and CC come straight from the mail. Every other identity field is copied from the
            // learning example below.
            var suggestion = new SweepSuggestion
            {
                ToLine = mail.To,
                CcLine = mail.CC
            };

            // Read once and shared by the learning example, URL stripping and body analysis, so
            // each message's body is fetched from Outlook only here.
            string fullBody = GetFullBodyText(mail);
            // The user identity is built once per scan from the first message; if that fails it is
            // retried on the next message.
            if (_userIdentity == null)
            {
                try { _userIdentity = SweepLearningExample.CreateUserIdentity(mail); }
                catch { _userIdentity = null; }
            }
            // Capture receives the identity even when it is still null after a failed build.
            var example = SweepLearningExample.Capture(mail, fullBody, _userIdentity);

            suggestion.EntryId = example.EntryId;
            suggestion.StoreId = example.StoreId;
            suggestion.ConversationId = example.ConversationId;
            suggestion.Subject = example.Subject;
            suggestion.OriginalCategory = example.Category;
            suggestion.SenderName = example.SenderName;
            suggestion.SenderAddress = example.SenderAddress;
            suggestion.ReceivedTime = example.ReceivedTime;
            suggestion.People = example.People;
            // Runs for every built message before the action is chosen. People on mail that ends
            // up suggested for deletion are still observed unless the sender is automated.
            ObservePeople(example);

            ThreadRead thread = null;
            // Meeting notices skip thread reading, so thread rules cannot override their forced
            // action.
            if (!forcedAction.HasValue)
            {
                thread = ReadThread(mail, example.ConversationId);
                suggestion.HasSentReplyInConversation = thread.UserInThread;
            }

            // Link addresses are removed before the body is analysed.
            string strippedBody = SweepEmailTextProcessor.StripUrls(fullBody) ?? string.Empty;
            // Falls back to the example's body when the URL-stripped text is empty.
            string bodyText = !string.IsNullOrEmpty(strippedBody) ? strippedBody : (example?.Body ?? string.Empty);
            bodyAnalysis = AnalyzeBodyText(bodyText, example?.SenderName);
            suggestion.BodyPreview = bodyAnalysis.Preview ?? string.Empty;
            // Read, replied and flagged state must be set before the heuristics run, because
            // ApplyHeuristicDecision scores IsFlagged and WasRepliedTo and the flag dates may be
            // reused for scheduling.
            PopulateMailInteractionState(suggestion, mail);

            // The model is consulted even for meeting notices, so their category can still come
            // from it.
            var modelPrediction = CaptureModelPrediction(suggestion, example, useModel);
            ApplyCategorySuggestion(suggestion, modelPrediction);
            LogCategoryDecision(suggestion, modelPrediction);

            if (forcedAction.HasValue)
            {
                suggestion.SuggestedAction = forcedAction.Value;
                suggestion.Confidence = 1.0;
                suggestion.TriggeredRule = "meeting-item";
                suggestion.Reason = forcedAction.Value == SweepAction.Archive ? "Meeting response/cancellation — archive" : "Meeting invitation — respond";
            }
            else
            {
                ApplyHeuristicDecision(suggestion, modelPrediction, example, bodyAnalysis, strippedBody);
                // Thread state runs after the heuristics and may replace their action and clear
                // the schedule.
                ApplyThreadState(suggestion, thread);
            }
            // Deleted mail should carry no category.
            if (suggestion.EffectiveAction == SweepAction.Delete)
            {
                suggestion.SuggestedCategory = null;
                suggestion.FinalCategory = null;
            }
            LogSuggestionDetails(suggestion);
            return suggestion;
        }

        /// <summary>
        /// Meeting notices that arrive as mail items are handled by message class first, then by
        /// calendar attachment and subject; null means an ordinary message.
        /// </summary>
        private static SweepAction? GetMeetingItemDefaultAction(Microsoft.Office.Interop.Outlook.MailItem mail)
        {
            if (mail == null)
            {
                return null;
            }
            // Classified by message class first.
            string messageClass = SafeGet(() => mail.MessageClass, null);
            // The counter-proposal test is passed along with the message class, so the rule table
            // can treat a proposed new time differently from a plain response.
            bool counterProposal = ProposesNewTime(mail);
            var action = MeetingMailRules.ActionForMeetingMessage(messageClass, counterProposal);
            if (action.HasValue)
            {
                return action;
            }

            // Otherwise an ordinary message carrying a calendar attachment is classified by its subject.
            if (!HasCalendarAttachment(mail))
            {
                return null;
            }

            return MeetingMailRules.ActionForCalendarAttachmentMail(SafeGet(() => mail.Subject, null));
        }

        /// <summary>
        /// Uses the same message-class rule as meeting mail but has no calendar-attachment
        /// fallback. A meeting item whose class has no rule gets no action.
        /// </summary>
        private static SweepAction? MeetingActionFor(Microsoft.Office.Interop.Outlook.MeetingItem meeting)
        {
            if (meeting == null)
            {
                return null;
            }

            return MeetingMailRules.ActionForMeetingMessage(
                SafeGet(() => meeting.MessageClass, null),
                ProposesNewTime(meeting));
        }

        /// <summary>
        /// Reads the MAPI named property used for a proposed new time; if it is missing or not a
        /// boolean, the subject is checked instead.
        /// </summary>
        private static bool ProposesNewTime(object item)
        {
            Microsoft.Office.Interop.Outlook.PropertyAccessor accessor = null;
            try
            {
                // The item is reached through dynamic, so both mail and meeting items can be
                // passed in as object. A failure to get the accessor gives null and falls to the
                // subject check.
                accessor = SafeGet<Microsoft.Office.Interop.Outlook.PropertyAccessor>(
                    () => ((dynamic)item).PropertyAccessor as Microsoft.Office.Interop.Outlook.PropertyAccessor, null);
                if (accessor != null)
                {
                    const string suggestedDateTimeTag =
                        "http://schemas.microsoft.com/mapi/id/{00062002-0000-0000-C000-000000000046}/8257000B";
                    object value = SafeGet<object>(() => accessor.GetProperty(suggestedDateTimeTag), null);
                    if (value is bool flag)
                    {
                        return flag;
                    }
                }
            }
            catch
            {
            }
            finally
            {
                if (accessor != null && System.Runtime.InteropServices.Marshal.IsComObject(accessor))
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(accessor);
                }
            }

            // A property that read as false returns above without reaching this line. Only a
            // missing, unreadable or non-boolean value leads to the subject test.
            return MeetingMailRules.IsCounterProposalSubject(
                SafeGet<string>(() => (string)((dynamic)item).Subject, null));
        }

        private static bool HasCalendarAttachment(Microsoft.Office.Interop.Outlook.MailItem mail)
        {
            Microsoft.Office.Interop.Outlook.Attachments attachments = null;
            try
            {
                attachments = mail.Attachments;
                int count = attachments != null ? attachments.Count : 0;

                // Messages with more than 20 attachments are not searched, which bounds the COM
                // calls per message.
                if (count <= 0 || count > 20)
                {
                    return false;
                }
                // Outlook collections are 1-based, so the loop runs from 1 to Count inclusive and
                // releases each attachment as it goes.
                for (int index = 1; index <= count; index++)
                {
                    Microsoft.Office.Interop.Outlook.Attachment attachment = null;
                    try
                    {
                        attachment = attachments[index];
                        // The decision rests on the file name alone; the attachment's contents are
                        // never opened.
                        if (MeetingMailRules.IsCalendarFileName(SafeGet(() => attachment.FileName, null)))
                        {
                            return true;
                        }
                    }
                    finally
                    {
                        if (attachment != null && System.Runtime.InteropServices.Marshal.IsComObject(attachment))
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(attachment);
                        }
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (attachments != null && System.Runtime.InteropServices.Marshal.IsComObject(attachments))
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(attachments);
                }
            }
        }

        /// <summary>
        /// Meeting suggestions always have confidence 1 and skip the model; only invitations that
        /// need a reply get a schedule.
        /// </summary>
        private SweepSuggestion BuildMeetingSuggestion(
            Microsoft.Office.Interop.Outlook.MeetingItem meeting,
            SweepAction action,
            string storeId)
        {
            if (meeting == null)
            {
                return null;
            }

            // Every read goes through SafeGet. A missing entry id leaves an empty string, which
            // both callers treat as no suggestion.
            var suggestion = new SweepSuggestion
            {
                EntryId = SafeGet(() => meeting.EntryID, string.Empty),
                StoreId = storeId,
                ConversationId = SafeGet(() => meeting.ConversationID, string.Empty),
                Subject = SafeGet(() => meeting.Subject, "(meeting)"),
                SenderName = SafeGet(() => meeting.SenderName, string.Empty),
                SenderAddress = SafeGet(() => meeting.SenderEmailAddress, string.Empty),
                ReceivedTime = SafeGet(() => meeting.ReceivedTime, DateTime.MinValue),
                HasAttachments = SafeGet(() => meeting.Attachments?.Count > 0, false),
                AttachmentCount = SafeGet(() => meeting.Attachments?.Count ?? 0, 0),
                SuggestedAction = action,
                Confidence = 1.0,
                TriggeredRule = "meeting-item"
            };
            // The organiser is recorded as the person on the other end.
            var organiser = MyPA.Contacts.ContactRef.Create(
                suggestion.SenderAddress, suggestion.SenderName, MyPA.Contacts.ContactRole.From);
            // ContactRef.Create may return null, so People is only set when an organiser entry
            // could be built.
            if (organiser != null)
            {
                suggestion.People = new[] { organiser };
            }

            bool unread = SafeGet(() => meeting.UnRead, true);
            suggestion.IsRead = !unread;

            // Timing is read before the reason is chosen, because the reason depends on
            // DisruptsToday.
            ReadMeetingTiming(meeting, suggestion);

            if (action == SweepAction.Flag)
            {
                // Reason priority: a meeting today comes first, then a proposed new time, then a
                // plain invitation.
                suggestion.Reason = suggestion.DisruptsToday
                    ? "Meeting today — respond now"
                    : ProposesNewTime(meeting)
                        ? "New time proposed — respond"
                        : "Meeting invitation — respond";
                // The reply is scheduled against the current time, not the received time, so it
                // lands relative to when the scan runs.
                MeetingUrgency.ScheduleReply(suggestion, System.DateTime.Now);
                // Duration and intensity are fixed defaults. Meeting replies never consult the
                // model for flag details.
                suggestion.SuggestedDurationMinutes = DefaultEmailDurationMinutes;
                suggestion.SuggestedIntensity = DefaultIntensityLevel;
            }
            else
            {
                suggestion.Reason = "Meeting response/cancellation — archive";
            }

            return suggestion;
        }

        // Reads the timing from the appointment behind a meeting item. Where a recurring
        // meeting's start has already passed, it is moved to the next occurrence of the pattern.
        private static void ReadMeetingTiming(Microsoft.Office.Interop.Outlook.MeetingItem meeting, SweepSuggestion suggestion)
        {
            Microsoft.Office.Interop.Outlook.AppointmentItem appointment = null;
            Microsoft.Office.Interop.Outlook.RecurrencePattern pattern = null;
            try
            {
                // The false argument keeps the appointment from being added to the calendar. A
                // null result leaves MeetingStart and DisruptsToday unset.
                appointment = SafeGet(() => meeting.GetAssociatedAppointment(false), null);
                if (appointment == null)
                {
                    return;
                }

                DateTime? start = SafeGet(() => (DateTime?)appointment.Start, null);
                DateTime? end = SafeGet(() => (DateTime?)appointment.End, null);
                string messageClass = SafeGet(() => meeting.MessageClass, null);

                // Only a recurring master whose start is before today is moved forward; single
                // meetings keep their past start.
                if (start.HasValue && start.Value.Date < DateTime.Today
                    && SafeGet(() => appointment.RecurrenceState == Microsoft.Office.Interop.Outlook.OlRecurrenceState.olApptMaster, false))
                {
                    pattern = SafeGet(() => appointment.GetRecurrencePattern(), null);
                    var recurrence = MyPA.Planning.OutlookPlanningGateway.ReadRecurrence(pattern);
                    var next = recurrence?.Next(DateTime.Now);
                    if (next != null)
                    {
                        // Uses the pattern's length when given, otherwise the original end minus
                        // start, or zero when there is no end.
                        var length = recurrence.Length > TimeSpan.Zero
                            ? recurrence.Length
                            : (end ?? start.Value) - start.Value;
                        // Example: a weekly master that first ran weeks ago from 10:00 to 11:00,
                        // with Next returning next Tuesday at 10:00, gets start Tuesday 10:00 and
                        // end 11:00.
                        start = next;
                        end = next + length;
                    }
                }

                suggestion.MeetingStart = start;
                // DisruptsToday is decided from the possibly moved times, so a recurring meeting
                // that occurs today can still count as disrupting it.
                suggestion.DisruptsToday = MeetingUrgency.DisruptsToday(messageClass, start, end, DateTime.Now);
            }
            catch (Exception ex)
            {
                // Timing is optional. A failure only leaves the timing fields unset, and the
                // suggestion is still built.
                Logger.LogVerbose("Could not read the timing of a meeting item: " + ex.Message);
            }
            finally
            {
                if (pattern != null && System.Runtime.InteropServices.Marshal.IsComObject(pattern))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pattern);
                if (appointment != null && System.Runtime.InteropServices.Marshal.IsComObject(appointment))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(appointment);
            }
        }

        // One pass over the body: preview, word and question counts, bullet detection,
        // the word sequence for the indicator phrases, and whether the sender's name appears.
        private static BodyAnalysis AnalyzeBodyText(string body, string senderName)
        {
            if (string.IsNullOrEmpty(body))
            {
                // An empty body gives all flags false, zero counts and an empty preview.
                return new BodyAnalysis();
            }

            // All outputs are built in one pass over the characters: the preview, the current
            // word, the start of the current line, and the sequence of finished words.
            var previewBuilder = new System.Text.StringBuilder();
            var wordBuilder = new System.Text.StringBuilder();
            var lineStartBuilder = new System.Text.StringBuilder();
            var sequence = new List<string>();

            // previewLength keeps counting past 200, so the truncation mark is added only when
            // characters were actually cut.
            int previewLength = 0;
            bool previewTruncated = false;
            int wordCount = 0;
            int questionCount = 0;
            bool hasBulletIndicators = false;

            bool senderNameAppears = false;
            // pendingWord is true while the loop is inside a run of letters or digits. It drives
            // both the word count and when a word is committed.
            bool pendingWord = false;
            bool lineHasStarted = false;
            // senderWordProgress[i] holds how many characters of senderTokens[i] have matched so
            // far at the current position.
            string[] senderTokens = Array.Empty<string>();
            int[] senderWordProgress = Array.Empty<int>();

            if (!string.IsNullOrWhiteSpace(senderName))
            {
                // Name parts of two letters or less, or without letters, are ignored, so initials
                // do not match by chance.
                senderTokens = senderName.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(part => part.Trim('"', '\'', '.', ',', ';', ':', '(', ')', '[', ']'))
                    .Where(part => part.Length > 2 && part.Any(char.IsLetter))
                    .Select(part => part.ToLowerInvariant())
                    .Distinct()
                    .ToArray();
                // Example: a sender name 'Dr J. Smith' keeps only 'smith', since 'Dr' and 'J' are
                // too short.
                if (senderTokens.Length > 0)
                {
                    senderWordProgress = new int[senderTokens.Length];
                }
            }

            // Empty builders are ignored, so two commits in a row add only one word.
            void CommitWord()
            {
                if (wordBuilder.Length == 0)
                {
                    return;
                }
                sequence.Add(wordBuilder.ToString());
                wordBuilder.Clear();
            }

            // Line-start indicators only need the first few non-space characters of a line.
            void EvaluateLine()
            {
                // Once any bullet line is found, the remaining lines are not examined.
                if (hasBulletIndicators)
                {
                    return;
                }
                string lineStart = lineStartBuilder.ToString();
                if (lineStart.Length == 0)
                {
                    return;
                }
                if (lineStart.StartsWith("- ") || lineStart.StartsWith("* ")
                    || lineStart.StartsWith("• ") || lineStart.StartsWith("> "))
                {
                    hasBulletIndicators = true;
                    return;
                }
                // Example: '1. Item' and '3) Item' count as bullets. '10. Item' does not, since
                // its second character is a digit.
                if (lineStart.Length > 1 && char.IsDigit(lineStart[0])
                    && (lineStart[1] == '.' || lineStart[1] == ')'))
                {
                    hasBulletIndicators = true;
                }
            }

            for (int position = 0; position < body.Length; position++)
            {
                char ch = body[position];
                char lc = char.ToLowerInvariant(ch);
                // Line breaks show as spaces in the preview, so it stays on one line.
                char preview = ch == '\r' || ch == '\n' ? ' ' : ch;

                // Example: a 250-character body keeps its first 200 characters and gets '…'
                // appended. A body of exactly 200 characters gets no mark.
                if (previewLength < 200)
                {
                    previewBuilder.Append(preview);
                }
                else
                {
                    previewTruncated = true;
                }
                previewLength++;

                // Every '?' in the body counts, quoted earlier mail included.
                if (ch == '?')
                {
                    questionCount++;
                }

                // Each sender-name token is matched as a running prefix over the lowercased characters.
                if (senderTokens.Length != 0 && !senderNameAppears)
                {
                    for (int i = 0; i < senderTokens.Length; i++)
                    {
                        string token = senderTokens[i];
                        if (token.Length == 0)
                        {
                            continue;
                        }
                        int progress = senderWordProgress[i];
                        if (progress < token.Length && lc == token[progress])
                        {
                            progress++;
                            if (progress == token.Length)
                            {
                                // Matching stops for good once any single token completes; one
                                // name part is enough.
                                senderNameAppears = true;
                                senderWordProgress[i] = progress;
                                break;
                            }
                        }
                        else
                        {
                            // On a mismatch the match restarts from one if this character begins
                            // the token. Example: token "anna" against "annanna" restarts cleanly
                            // at each "a".
                            progress = lc == token[0] ? 1 : 0;
                        }
                        senderWordProgress[i] = progress;
                    }
                }

                // Letters and digits build words. Everything else, hyphens and apostrophes
                // included, ends a word, just as ExtractIndicatorWords splits the phrases.
                if (char.IsLetterOrDigit(ch))
                {
                    if (!pendingWord)
                    {
                        // A word cut at 64 characters still counts once, because wordCount only
                        // rises when a new run starts.
                        wordCount++;
                        pendingWord = true;
                    }
                    wordBuilder.Append(lc);
                    // Words longer than 64 characters are cut into pieces so a long run of letters
                    // cannot build an oversized token.
                    if (wordBuilder.Length > 64)
                    {
                        CommitWord();
                    }
                }
                else if (pendingWord)
                {
                    pendingWord = false;
                    CommitWord();
                }

                // Both '\r' and '\n' end a line, so '\r\n' runs EvaluateLine twice. The second
                // call sees an empty line start and returns.
                if (ch == '\r' || ch == '\n')
                {
                    EvaluateLine();
                    lineStartBuilder.Clear();
                    lineHasStarted = false;
                }
                else if (!lineHasStarted)
                {
                    // Leading spaces and tabs of a line are not recorded in the line start.
                    if (char.IsWhiteSpace(ch))
                    {
                        continue;
                    }
                    lineHasStarted = true;
                    // Only the first three non-space characters of a line are kept, enough for
                    // markers such as "- " or "1.".
                    if (lineStartBuilder.Length < 3)
                    {
                        lineStartBuilder.Append(ch);
                    }
                }
                else if (lineStartBuilder.Length < 3)
                {
                    lineStartBuilder.Append(ch);
                }
            }

            if (pendingWord)
            {
                CommitWord();
            }
            // The last line has no line break after it, so it is checked here.
            if (body.Length > 0)
            {
                EvaluateLine();
            }

            string[] words = sequence.Count == 0 ? Array.Empty<string>() : sequence.ToArray();
            string preview200 = previewBuilder.ToString();
            if (previewTruncated)
            {
                preview200 += "…";
            }
            // Indicator phrases in the body must appear as whole consecutive words. 'cob' inside a
            // longer body word does not count, unlike the substring checks on the subject.
            var flags = DetectIndicatorFlags(words);

            return new BodyAnalysis
            {
                Preview = preview200,
                WordCount = wordCount,
                QuestionCount = questionCount,
                HasBulletIndicators = hasBulletIndicators,
                ContainsDeleteIndicators = flags[(int)BodyIndicatorType.Delete],
                ContainsUnsubscribeIndicators = flags[(int)BodyIndicatorType.Unsubscribe],
                ContainsCircularIndicators = flags[(int)BodyIndicatorType.Circular],
                ContainsRegisteredFooterIndicators = flags[(int)BodyIndicatorType.RegisteredFooter],
                ContainsOutOfOfficeIndicators = flags[(int)BodyIndicatorType.OutOfOffice],
                ContainsEodIndicators = flags[(int)BodyIndicatorType.Eod],
                ContainsFlagIndicators = flags[(int)BodyIndicatorType.Flag],
                ContainsHoldIndicators = flags[(int)BodyIndicatorType.Hold],
                SenderNameAppearsInBody = senderNameAppears
            };
        }

        /// <summary>
        /// Marks each indicator type whose phrase appears as consecutive words; the search stops
        /// early once every type has been found.
        /// </summary>
        private static bool[] DetectIndicatorFlags(string[] sequence)
        {
            var flags = new bool[BodyIndicatorTypeCount];
            if (sequence == null || sequence.Length == 0)
            {
                return flags;
            }

            // remaining counts types still unfound, so the loop can end before the last word.
            int remaining = BodyIndicatorTypeCount;
            for (int index = 0; index < sequence.Length && remaining > 0; index++)
            {
                string word = sequence[index];
                // A word that begins no phrase is passed over after one dictionary lookup.
                if (string.IsNullOrEmpty(word) || !BodyIndicatorLookup.TryGetValue(word, out var tokens))
                {
                    continue;
                }

                for (int n = 0; n < tokens.Length; n++)
                {
                    var token = tokens[n];
                    // A type already found is not matched again, so each type reduces remaining at
                    // most once.
                    if (flags[(int)token.Type])
                    {
                        continue;
                    }
                    // Example: for the words 'please', 'manage', 'your', 'preferences', the token
                    // 'manage preferences' fails at 'manage', but 'manage your preferences'
                    // matches three words and sets Delete.
                    if (MatchesAt(sequence, index, token.Words))
                    {
                        flags[(int)token.Type] = true;
                        remaining--;
                        // A zero here only ends the inner loop; the outer loop's condition then
                        // stops the scan.
                        if (remaining == 0)
                        {
                            break;
                        }
                    }
                }
            }

            return flags;
        }

        private static bool MatchesAt(string[] sequence, int index, string[] words)
        {
            if (words == null || words.Length == 0)
            {
                return false;
            }
            // Example: a 3-word phrase tried at index 8 of a 10-word sequence fails here, since
            // only 2 words remain.
            if (sequence.Length - index < words.Length)
            {
                return false;
            }
            for (int offset = 0; offset < words.Length; offset++)
            {
                // An ordinal comparison is enough, because body words and phrase words are both
                // lowercased.
                if (!string.Equals(sequence[index + offset], words[offset], StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Splits each phrase into words the same way the body is split, so "opt-out" becomes "opt
        /// out" and hyphenated phrases still match.
        /// </summary>
        private static IndicatorToken[] BuildIndicatorTokens()
        {
            var tokens = new List<IndicatorToken>();

            void AddTokens(IEnumerable<string> source, BodyIndicatorType type)
            {
                if (source == null)
                {
                    return;
                }

                foreach (var value in source)
                {
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        continue;
                    }
                    string normalized = value.Trim().ToLowerInvariant();
                    if (normalized.Length == 0)
                    {
                        continue;
                    }
                    var words = ExtractIndicatorWords(normalized);
                    if (words.Length == 0)
                    {
                        continue;
                    }
                    // A phrase that appears in several lists yields one token per list, so
                    // 'unsubscribe' sets both Delete and Unsubscribe.
                    tokens.Add(new IndicatorToken(type, words));
                }
            }

            AddTokens(DeleteIndicatorPhrases, BodyIndicatorType.Delete);
            AddTokens(UnsubscribeIndicatorPhrases, BodyIndicatorType.Unsubscribe);
            AddTokens(CircularIndicatorPhrases, BodyIndicatorType.Circular);
            AddTokens(RegisteredFooterIndicatorPhrases, BodyIndicatorType.RegisteredFooter);
            AddTokens(OutOfOfficeIndicatorPhrases, BodyIndicatorType.OutOfOffice);
            AddTokens(EodIndicatorPhrases, BodyIndicatorType.Eod);
            AddTokens(FlagIndicatorPhrases, BodyIndicatorType.Flag);
            AddTokens(HoldIndicatorPhrases, BodyIndicatorType.Hold);

            return tokens.ToArray();
        }

        /// <summary>
        /// Indexes tokens by first word so each body word only tries phrases that start with it.
        /// </summary>
        private static Dictionary<string, IndicatorToken[]> BuildIndicatorLookup()
        {
            // GroupBy keeps the order from BuildIndicatorTokens within each group, so phrases are
            // tried in list order.
            return BodyIndicatorTokens
                .Where(token => token.Words.Length > 0)
                .GroupBy(token => token.FirstWord)
                .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
        }

        private static string[] ExtractIndicatorWords(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return Array.Empty<string>();
            }

            var words = new List<string>();
            var builder = new System.Text.StringBuilder();

            void Commit()
            {
                if (builder.Length == 0)
                {
                    return;
                }
                words.Add(builder.ToString());
                builder.Clear();
            }

            // Example: 'opt-out' gives 'opt', 'out', and "aren't" gives 'aren', 't', which is
            // exactly how the body splits the same text.
            foreach (char raw in value)
            {
                if (char.IsLetterOrDigit(raw))
                {
                    builder.Append(raw);
                }
                else
                {
                    Commit();
                }
            }

            Commit();
            return words.ToArray();
        }

        /// <summary>
        /// Model flag details are cleared first so values from an earlier suggestion object cannot
        /// leak; null is returned when the model is off, not ready or gives no prediction.
        /// </summary>
        private SweepModelPrediction CaptureModelPrediction(
            SweepSuggestion suggestion,
            SweepLearningExample example,
            bool useModel)
        {
            ClearModelFlagDetails(suggestion);

            if (!useModel || example == null || _modelScorer == null || !_modelScorer.IsReady)
            {
                return null;
            }

            // A failed prediction leaves the model fields cleared, and the heuristics alone
            // decide.
            if (!_modelScorer.TryPredict(example, out var prediction))
            {
                return null;
            }

            // The action and its confidence are kept even when the prediction has no category.
            suggestion.ModelAction = prediction.Action;
            suggestion.ModelConfidence = prediction.ActionConfidence;
            if (!string.IsNullOrEmpty(prediction.Category))
            {
                suggestion.ModelCategory = prediction.Category;
                suggestion.ModelCategoryConfidence = prediction.CategoryConfidence;
            }
            return prediction;
        }

        private static void ClearModelFlagDetails(SweepSuggestion suggestion)
        {
            if (suggestion == null)
            {
                return;
            }
            suggestion.ModelTarget = null;
            suggestion.ModelStartDate = null;
            suggestion.ModelDueDate = null;
            suggestion.ModelDurationMinutes = null;
            suggestion.ModelPriority = null;
            suggestion.ModelIntensity = null;
        }

        /// <summary>
        /// A category already on the message always wins over the model's. The final category is
        /// reset here and chosen later.
        /// </summary>
        private static void ApplyCategorySuggestion(
            SweepSuggestion suggestion,
            SweepModelPrediction prediction)
        {
            if (suggestion == null)
            {
                return;
            }

            // Normalised before use; an empty result counts as no model category.
            string modelCategory = SweepSuggestion.NormalizeCategoryValue(prediction?.Category);

            // A category already on the message is kept; otherwise the model's is used.
            string existing = suggestion.OriginalCategory;

            if (!string.IsNullOrEmpty(existing))
            {
                suggestion.SuggestedCategory = existing;
            }
            else if (!string.IsNullOrEmpty(modelCategory))
            {
                suggestion.SuggestedCategory = modelCategory;
            }
            else if (!string.IsNullOrEmpty(suggestion.SuggestedCategory))
            {
                // Reached only when neither the message nor the model supplied a category. Any
                // value already on the suggestion is then only normalised.
                suggestion.SuggestedCategory = SweepSuggestion.NormalizeCategoryValue(suggestion.SuggestedCategory);
            }
            else
            {
                suggestion.SuggestedCategory = null;
            }

            suggestion.FinalCategory = null;
        }

        /// <summary>
        /// Logs the category handling for one suggestion at Verbose: what was already on the item,
        /// what the model suggested, what Sweep will apply, and the model-side detail.
        /// </summary>
        private static void LogCategoryDecision(SweepSuggestion suggestion, SweepModelPrediction prediction)
        {
            if (suggestion == null) return;
            try
            {
                // The address is preferred over the display name in the log line.
                string sender = string.IsNullOrWhiteSpace(suggestion.SenderAddress)
                    ? (string.IsNullOrWhiteSpace(suggestion.SenderName) ? "(unknown)" : suggestion.SenderName)
                    : suggestion.SenderAddress;
                string subject = TruncateForLog(suggestion.Subject, 80);
                string original = string.IsNullOrEmpty(suggestion.OriginalCategory) ? "(none)" : suggestion.OriginalCategory;
                string modelCategory = string.IsNullOrEmpty(suggestion.ModelCategory)
                    ? "(none)"
                    : string.Format("{0} (conf={1:0.###})", suggestion.ModelCategory, suggestion.ModelCategoryConfidence);
                string applied = string.IsNullOrEmpty(suggestion.SuggestedCategory) ? "(none)" : suggestion.SuggestedCategory;
                // Mirrors the branches of ApplyCategorySuggestion: any suggested category without
                // an original one is reported as the model's prediction.
                string finalDecision = !string.IsNullOrEmpty(suggestion.OriginalCategory)
                    ? "kept the email's existing category"
                    : !string.IsNullOrEmpty(suggestion.SuggestedCategory) ? "applied model prediction" : "left uncategorised";
                string diagnostics = prediction?.CategoryDiagnostics ?? "no model prediction (model not ready, disabled, or action not predicted)";

                Logger.LogVerbose(
                    "Sweep category | from='" + sender + "' | subj='" + subject + "' | original=" + original +
                    " | model=" + modelCategory + " | final=" + applied + " (" + finalDecision + ") | why: " + diagnostics);
            }
            catch
            {
            }
        }

        private static string TruncateForLog(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            // Example: a 100-character subject with maxLength 80 becomes its first 80 characters
            // plus '…'.
            return value.Length <= maxLength ? value : value.Substring(0, maxLength) + "…";
        }

        /// <summary>
        /// Softmax over the scores. The maximum is subtracted before Exp to avoid overflow; a NaN
        /// or infinite result counts as 0, and an all-zero total falls back to a uniform spread.
        /// </summary>
        private static Dictionary<SweepAction, double> NormalizePriorFromScores(IDictionary<SweepAction, double> scores)
        {
            var prior = new Dictionary<SweepAction, double>();
            if (scores == null || scores.Count == 0)
            {
                return prior;
            }

            // The maximum is taken over finite scores only, so a NaN or infinite score cannot
            // spoil the shift for the others.
            var finite = scores.Values.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToList();
            double maxScore = finite.Count > 0 ? finite.Max() : 0.0;

            foreach (var pair in scores)
            {
                // Example: Hold at -100 against a maximum of 2 gives e^-102, about 5e-45, which is
                // effectively zero.
                double exp = Math.Exp(pair.Value - maxScore);
                if (double.IsNaN(exp) || double.IsInfinity(exp))
                {
                    exp = 0.0;
                }
                prior[pair.Key] = exp;
            }

            double total = prior.Values.Sum();
            if (total <= 0)
            {
                // Since the largest finite score gives e^0 = 1, this is reached only when no score
                // is finite.
                double uniform = 1.0 / scores.Count;
                foreach (var key in scores.Keys)
                {
                    prior[key] = uniform;
                }
                return prior;
            }

            foreach (var key in scores.Keys.ToList())
            {
                prior[key] = prior[key] / total;
            }

            return prior;
        }

        /// <summary>
        /// Takes the model's probability for each action, or its confidence for the predicted
        /// action when no table is given, and adds 0.001 so that no action gets zero weight and
        /// vetoes the prior.
        /// </summary>
        private static Dictionary<SweepAction, double> BuildModelLikelihood(
            SweepModelPrediction prediction,
            IEnumerable<SweepAction> actions)
        {
            // Duplicate actions are dropped, so each action gets exactly one entry.
            var actionList = actions?.Distinct().ToList() ?? new List<SweepAction>();
            var likelihood = new Dictionary<SweepAction, double>();
            if (actionList.Count == 0)
            {
                return likelihood;
            }

            const double smoothing = 0.001;
            foreach (var action in actionList)
            {
                double raw = 0.0;
                if (prediction?.ActionProbabilities != null &&
                    prediction.ActionProbabilities.TryGetValue(action, out var probability))
                {
                    // A table entry wins even when it is zero; the action then still gets the
                    // smoothing.
                    raw = Math.Max(0.0, probability);
                }
                else if (prediction != null && action == prediction.Action)
                {
                    // Without a probability table, only the predicted action gets weight, clamped
                    // to 0 to 1. The others keep just the smoothing.
                    raw = Math.Max(0.0, Math.Min(1.0, prediction.ActionConfidence));
                }

                // Example: predicted Flag at 0.8 with no table and five actions gives 0.801 and
                // four entries of 0.001. The total is 0.805, so Flag is about 0.995 and each other
                // action about 0.0012.
                likelihood[action] = raw + smoothing;
            }

            double total = likelihood.Values.Sum();
            if (total <= 0)
            {
                double uniform = 1.0 / actionList.Count;
                foreach (var action in actionList)
                {
                    likelihood[action] = uniform;
                }
                return likelihood;
            }

            foreach (var action in actionList)
            {
                likelihood[action] = likelihood[action] / total;
            }

            return likelihood;
        }

        /// <summary>
        /// Multiplies prior and likelihood per action and normalises. If every product is zero the
        /// prior is returned unchanged, or a uniform spread when the prior is empty.
        /// </summary>
        private static Dictionary<SweepAction, double> CombineDistributions(
            IDictionary<SweepAction, double> prior,
            IDictionary<SweepAction, double> likelihood)
        {
            // The union covers actions present on only one side. The missing side counts as zero
            // for that action, which makes the product zero.
            var actions = prior.Keys.Union(likelihood.Keys).Distinct().ToList();
            var combined = new Dictionary<SweepAction, double>();
            if (actions.Count == 0)
            {
                return combined;
            }

            foreach (var action in actions)
            {
                double priorValue = prior.TryGetValue(action, out var p) ? Math.Max(0.0, p) : 0.0;
                double likeValue = likelihood.TryGetValue(action, out var l) ? Math.Max(0.0, l) : 0.0;

                if (priorValue == 0.0 && likeValue == 0.0)
                {
                    combined[action] = 0.0;
                    continue;
                }

                // Example: prior Delete 0.79 and Flag 0.11, with likelihood Delete 0.2 and Flag
                // 0.6, give products 0.158 and 0.066 before normalising.
                combined[action] = priorValue * likeValue;
            }

            double total = combined.Values.Sum();
            if (total <= 0)
            {
                if (prior.Count > 0)
                {
                    // The prior is returned as a new dictionary, so changing the result does not
                    // touch the input.
                    return new Dictionary<SweepAction, double>(prior);
                }

                double uniform = 1.0 / actions.Count;
                foreach (var action in actions)
                {
                    combined[action] = uniform;
                }
                return combined;
            }

            foreach (var action in actions)
            {
                combined[action] = combined[action] / total;
            }

            return combined;
        }

        /// <summary>
        /// Asks the model for flag details only once per suggestion; if any model field is already
        /// set the call is skipped.
        /// </summary>
        private void EnsureModelFlagDetails(SweepSuggestion suggestion, SweepLearningExample example)
        {
            if (suggestion == null || example == null)
            {
                return;
            }

            if (_modelScorer == null || !_modelScorer.IsReady)
            {
                return;
            }

            if (suggestion.ModelTarget.HasValue ||
                suggestion.ModelDurationMinutes.HasValue ||
                suggestion.ModelPriority.HasValue ||
                suggestion.ModelIntensity.HasValue ||
                suggestion.ModelStartDate.HasValue ||
                suggestion.ModelDueDate.HasValue)
            {
                return;
            }

            // A failed flag prediction leaves every model field null, so later steps fall back to
            // the heuristics.
            if (!_modelScorer.TryPredictFlagDetails(example, out var flagPrediction) || flagPrediction == null)
            {
                return;
            }

            // An unspecified target leaves ModelTarget and both model dates null, even when
            // duration or priority were predicted.
            if (flagPrediction.ScheduleTarget != SweepScheduleTarget.Unspecified)
            {
                suggestion.ModelTarget = flagPrediction.ScheduleTarget;
                // Dates come from the received time and the predicted target, not from today.
                var (start, due) = SweepScheduleHelper.ResolveDates(suggestion.ReceivedTime, flagPrediction.ScheduleTarget);
                suggestion.ModelStartDate = start;
                suggestion.ModelDueDate = due;
            }

            // Each value is normalised before it is stored. Priority can still come back null for
            // NaN, and intensity for NaN or a negative value.
            suggestion.ModelDurationMinutes = NormalizeDuration(flagPrediction.DurationMinutes);
            suggestion.ModelPriority = NormalizePriority(flagPrediction.Priority);
            suggestion.ModelIntensity = NormalizeIntensity(flagPrediction.Intensity);
        }

        /// <summary>
        /// Copies model details onto the suggestion. Without overwriteExisting only empty fields
        /// are filled, so a flagged message's own dates and a body date survive.
        /// </summary>
        private static void ApplyModelFlagDetails(SweepSuggestion suggestion, bool overwriteExisting)
        {
            // Runs only for flags. The heuristic has already set SuggestedAction before this is
            // called.
            if (suggestion == null || suggestion.SuggestedAction != SweepAction.Flag)
            {
                return;
            }

            if (suggestion.ModelTarget.HasValue &&
                suggestion.ModelTarget.Value != SweepScheduleTarget.Unspecified &&
                (overwriteExisting ||
                 !suggestion.SuggestedTarget.HasValue ||
                 suggestion.SuggestedTarget.Value == SweepScheduleTarget.Unspecified))
            {
                suggestion.SuggestedTarget = suggestion.ModelTarget.Value;
            }

            if (suggestion.ModelStartDate.HasValue && (overwriteExisting || !suggestion.SuggestedStartDate.HasValue))
            {
                suggestion.SuggestedStartDate = suggestion.ModelStartDate;
            }

            if (suggestion.ModelDueDate.HasValue && (overwriteExisting || !suggestion.SuggestedDueDate.HasValue))
            {
                suggestion.SuggestedDueDate = suggestion.ModelDueDate;
            }

            // Duration is not nullable, so zero or less stands for empty.
            if (suggestion.ModelDurationMinutes.HasValue && (overwriteExisting || suggestion.SuggestedDurationMinutes <= 0))
            {
                suggestion.SuggestedDurationMinutes = suggestion.ModelDurationMinutes.Value;
            }

            if (suggestion.ModelPriority.HasValue && (overwriteExisting || !suggestion.SuggestedPriority.HasValue))
            {
                suggestion.SuggestedPriority = suggestion.ModelPriority;
            }

            if (suggestion.ModelIntensity.HasValue && (overwriteExisting || !suggestion.SuggestedIntensity.HasValue))
            {
                suggestion.SuggestedIntensity = suggestion.ModelIntensity;
            }
        }

        /// <summary>
        /// Scores every action from sender, wording and recipient signals, turns the scores into a
        /// softmax prior, multiplies it by the model's smoothed action probabilities and picks the
        /// largest product. Hold starts at -100, so its prior is effectively zero and it is never
        /// chosen unless the model alone carries it; the product would still be near zero.
        /// </summary>
        private void ApplyHeuristicDecision(
            SweepSuggestion suggestion,
            SweepModelPrediction prediction,
            SweepLearningExample example,
            BodyAnalysis bodyAnalysis,
            string fullBody)
        {
            // All subject matching below uses this lowercased copy.
            string subjectText = (suggestion.Subject ?? string.Empty).ToLowerInvariant();
            string senderAddress = suggestion.SenderAddress;
            string senderSignature = string.Join(" ", new[] { senderAddress, suggestion.SenderName }).Trim();
            bool automatedSender = ContainsAny(senderSignature, AutomatedSenderIndicators);
            bool roleBasedSender = ContainsAny(senderSignature, AutomatedRoleSenderIndicators);
            bool infoMailbox = ContainsAny(senderSignature, InfoSenderIndicators);
            // Strong sender evidence needs at least 6 past examples from the sender with at least
            // half of them flagged; it suppresses the role, info and newsletter address penalties
            // and the automated-mail cap.
            bool hasStrongSenderEvidence =
                prediction != null &&
                prediction.SenderEvidence >= SenderStrongEvidenceThreshold &&
                prediction.SenderFlagShare >= SenderStrongFlagShareThreshold;

            bool deleteIndicators = ContainsAny(subjectText, DeleteIndicatorPhrases) || bodyAnalysis.ContainsDeleteIndicators;
            bool unsubscribeIndicators = bodyAnalysis.ContainsUnsubscribeIndicators;
            // True when both lines are blank. This is scored below as internal distribution or as
            // likely bulk, depending on the sender's domain.
            bool noVisibleRecipients = string.IsNullOrWhiteSpace(suggestion.ToLine) && string.IsNullOrWhiteSpace(suggestion.CcLine);
            bool circularIndicators = ContainsAny(subjectText, CircularIndicatorPhrases) || bodyAnalysis.ContainsCircularIndicators;
            // A bulletin subject scores twice, once through CircularIndicatorPhrases and once
            // here: 1.2 plus 1.6 makes 2.8 for Delete.
            bool bulletinIndicators = subjectText.Contains("bulletin");
            bool registeredFooterIndicators = ContainsAny(subjectText, RegisteredFooterIndicatorPhrases) || bodyAnalysis.ContainsRegisteredFooterIndicators;
            // Auto-reply headers on the example count here as well as out-of-office wording.
            bool outOfOfficeIndicators = ContainsAny(subjectText, OutOfOfficeIndicatorPhrases) || bodyAnalysis.ContainsOutOfOfficeIndicators || example.AutoSubmittedIsAutoReplied;
            bool eodIndicators = ContainsAny(subjectText, EodIndicatorPhrases) || bodyAnalysis.ContainsEodIndicators;
            // Priority 2 is high importance, as the rationale text below records.
            bool highImportanceSignal = example.Priority == 2;
            bool actionIndicatorPresent = ContainsAny(subjectText, FlagIndicatorPhrases) || bodyAnalysis.ContainsFlagIndicators || eodIndicators || highImportanceSignal;
            // One '?' in the subject, or any in the body, is enough.
            bool questionDetected = subjectText.Contains("?") || bodyAnalysis.QuestionCount > 0;
            bool holdIndicators = ContainsAny(subjectText, HoldIndicatorPhrases) || bodyAnalysis.ContainsHoldIndicators;
            bool orderOrPaymentSubject = ContainsAny(subjectText, OrderPaymentSubjectIndicators);
            bool orderOrPaymentSender = ContainsAny(senderSignature, OrderPaymentSenderIndicators);
            bool automatedTransactionalUpdate = orderOrPaymentSubject || orderOrPaymentSender;
            bool systemNotification =
                    ContainsAny(subjectText, MailboxNoticeSubjectIndicators)
                    || ContainsAny(senderSignature, SystemNotificationSenderIndicators);
            // Mentions are read from the URL-stripped body that was passed in as fullBody.
            var mentions = ExtractMentions(subjectText, fullBody);
            bool mentionsPresent = mentions.Count > 0;
            bool userMentioned = mentionsPresent && IsUserMentioned(mentions);
            bool userInTo = example?.UserInTo ?? false;
            bool userInCc = example?.UserInCc ?? false;
            // Indirect means the user is on neither To nor CC, which only holds when an example
            // exists.
            bool indirectRecipient = example != null && !userInTo && !userInCc;
            bool senderInternal = IsSenderFromSameOrganization(senderAddress, example);
            // Thread detection also runs on the stripped body, not the raw one.
            bool threadIndicators = LooksLikeConversationThread(fullBody);
            bool listManagementHeaders = example.HasListManagementHeaders;
            bool replyHeaders = example.HasReplyHeaders;
            bool realMailClientHeader = example.HasRealMailClientHeader;
            bool authenticationFail = example.AuthenticationFail;
            bool knownEmailServiceSender = ContainsAny(senderSignature, KnownEmailServiceProviders);
            bool newsletterAddress = ContainsAny(senderAddress, NewsletterAddressIndicators);

            // Every action but Hold starts at 0.1, so with no signals the prior is spread evenly
            // over Delete, Archive, Flag and Complete. Only these five keys can be selected by
            // this method.
            var actionScores = new Dictionary<SweepAction, double>
            {
                [SweepAction.Delete] = 0.1,
                [SweepAction.Archive] = 0.1,
                [SweepAction.Flag] = 0.1,
                [SweepAction.Hold] = -100.0,
                [SweepAction.Complete] = 0.1
            };
            var actionRationales = new Dictionary<SweepAction, List<string>>
            {
                [SweepAction.Delete] = new List<string>(),
                [SweepAction.Archive] = new List<string>(),
                [SweepAction.Flag] = new List<string>(),
                [SweepAction.Hold] = new List<string>(),
                [SweepAction.Complete] = new List<string>()
            };

            // The user has sent a message in this conversation.
            if (suggestion.HasSentReplyInConversation && !indirectRecipient)
            {
                // Example: a one-word 'Thanks' reply with no question gives Archive +1.0. A
                // 40-word reply, or any question, gives Flag +3.0 and Archive -0.5.
                if (bodyAnalysis.WordCount > 0 && bodyAnalysis.WordCount < 12 && !questionDetected)
                {
                    actionScores[SweepAction.Archive] += 1.0;
                    actionRationales[SweepAction.Archive].Add("Short acknowledgement in your conversation");
                }
                else
                {
                    actionScores[SweepAction.Flag] += 3.0;
                    actionScores[SweepAction.Archive] -= 0.5;
                    actionRationales[SweepAction.Flag].Add("Reply in a conversation you took part in");
                }
            }

            bool deadlineNoteFoundInBody = false;
            double deadlineHeuristicWeight = 0.0;
            var extractedBodyDueDate = ExtractLastDateFromBody(fullBody);
            // A body date is ignored on newsletter or unsubscribe mail. When accepted it becomes
            // the due date and marks the schedule as content-derived, which
            // PopulateScheduleForFlagIfNeeded respects.
            if (extractedBodyDueDate.HasValue && !deleteIndicators && !unsubscribeIndicators)
            {
                // A body date feeds the shared capped bonus rather than adding to Flag directly.
                deadlineHeuristicWeight += 0.6;
                actionRationales[SweepAction.Flag].Add("Date detected in email body");
                suggestion.SuggestedDueDate = extractedBodyDueDate.Value;
                suggestion.HasContentDerivedSchedule = true;
            }

            // A flag already on the message is the second-largest Flag boost after a direct
            // mention. Replied-to state is only scored when the message is not flagged.
            if (suggestion.IsFlagged)
            {
                actionScores[SweepAction.Flag] += 5.0;
                actionScores[SweepAction.Archive] -= 1.0;
                actionRationales[SweepAction.Flag].Add("Already flagged");
            }
            else if (suggestion.WasRepliedTo)
            {
                actionScores[SweepAction.Archive] += 1.5;
                actionScores[SweepAction.Flag] -= 0.5;
                actionRationales[SweepAction.Archive].Add("Already replied");
            }

            if (deleteIndicators)
            {
                actionScores[SweepAction.Delete] += 2.0;
                actionRationales[SweepAction.Delete].Add("Newsletter keywords");
            }
            if (newsletterAddress && !hasStrongSenderEvidence)
            {
                actionScores[SweepAction.Delete] += 2.4;
                actionRationales[SweepAction.Delete].Add("Newsletter sender address");
            }
            if (unsubscribeIndicators)
            {
                actionScores[SweepAction.Delete] += 2.0;
                actionRationales[SweepAction.Delete].Add("Contains unsubscribe option");
            }
            if (automatedSender)
            {
                actionScores[SweepAction.Delete] += 2.3;
                actionRationales[SweepAction.Delete].Add("No-reply sender");
            }
            if (roleBasedSender && !hasStrongSenderEvidence)
            {
                actionScores[SweepAction.Delete] += 2.3;
                actionRationales[SweepAction.Delete].Add("Automated notification/transactional sender");
            }
            if (infoMailbox && !hasStrongSenderEvidence)
            {
                actionScores[SweepAction.Delete] += 1.8;
                actionRationales[SweepAction.Delete].Add("Info mailbox sender");
            }
            if (knownEmailServiceSender)
            {
                actionScores[SweepAction.Delete] += 2.5;
                actionRationales[SweepAction.Delete].Add("Sent via marketing platform");
            }
            if (circularIndicators)
            {
                actionScores[SweepAction.Delete] += 1.2;
                actionRationales[SweepAction.Delete].Add("Circular or bulletin language");
            }
            if (bulletinIndicators)
            {
                actionScores[SweepAction.Delete] += 1.6;
                actionRationales[SweepAction.Delete].Add("Bulletin subject line");
            }
            // Example: an internal sender with blank To and CC gives Archive +1.2, while an
            // outside sender gives Delete +1.9 instead.
            if (noVisibleRecipients)
            {
                if (senderInternal)
                {
                    actionScores[SweepAction.Archive] += 1.2;
                    actionRationales[SweepAction.Archive].Add("Internal distribution (no visible recipients)");
                }
                else
                {
                    actionScores[SweepAction.Delete] += 1.9;
                    actionRationales[SweepAction.Delete].Add("No visible recipients (likely bulk)");
                }
            }
            if (registeredFooterIndicators)
            {
                actionScores[SweepAction.Delete] += 2.4;
                actionRationales[SweepAction.Delete].Add("Corporate registration footer");
            }
            if (outOfOfficeIndicators)
            {
                actionScores[SweepAction.Delete] += 3.6;
                actionScores[SweepAction.Flag] -= 1.5;
                actionScores[SweepAction.Archive] -= 0.5;
                actionRationales[SweepAction.Delete].Add("Automatic reply / out of office");
                // Marks the message as automated; the name is kept as it stands. Once set, it
                // blocks the personal-signal bonuses below and, unless the user is mentioned, the
                // message is flagged, actioned or backed by strong sender evidence, it caps the
                // Flag score.
                deadlineNoteFoundInBody = true;
            }
            // Each header-based automation signal below also marks the message as automated.
            if (listManagementHeaders)
            {
                actionScores[SweepAction.Delete] += 2.7;
                actionRationales[SweepAction.Delete].Add("Mailing list headers present");
                deadlineNoteFoundInBody = true;
            }
            if (example.AutoSubmittedIsAutoGenerated)
            {
                actionScores[SweepAction.Delete] += 2.6;
                actionRationales[SweepAction.Delete].Add("Auto-generated message");
                deadlineNoteFoundInBody = true;
            }
            if (example.HasPrecedenceBulk)
            {
                actionScores[SweepAction.Delete] += 2.4;
                actionRationales[SweepAction.Delete].Add("Bulk precedence header");
                deadlineNoteFoundInBody = true;
            }
            if (example.HasAutoResponseSuppressAll)
            {
                actionScores[SweepAction.Delete] += 2.5;
                actionRationales[SweepAction.Delete].Add("Auto response suppressed");
                deadlineNoteFoundInBody = true;
            }

            // Any of these counts as automated and disables the personal-signal bonuses that
            // follow.
            bool hasStrongAutomationSignals =
                automatedSender ||
                knownEmailServiceSender ||
                automatedTransactionalUpdate ||
                example.SenderIsAutomated ||
                example.HasUnsubscribeInBody ||
                ((roleBasedSender || infoMailbox || newsletterAddress) && !hasStrongSenderEvidence);
            if (hasStrongAutomationSignals)
            {
                deadlineNoteFoundInBody = true;
            }

            if (automatedTransactionalUpdate)
            {
                actionScores[SweepAction.Delete] += 2.3;
                actionScores[SweepAction.Flag] -= 0.6;
                actionRationales[SweepAction.Delete].Add("Order/payment automation");
            }

            if (systemNotification)
            {
                actionScores[SweepAction.Delete] += 2.6;
                actionScores[SweepAction.Archive] -= 0.8;
                actionScores[SweepAction.Flag] -= 0.8;
                actionRationales[SweepAction.Delete].Add("System or mailbox notification");
                deadlineNoteFoundInBody = true;
            }

            // Failed authentication is ignored for internal senders.
            if (authenticationFail && !senderInternal)
            {
                actionScores[SweepAction.Delete] += 1.5;
                actionScores[SweepAction.Flag] -= 1.5;
                actionRationales[SweepAction.Delete].Add("Failed sender authentication");
            }

            // High importance on an out-of-office reply earns no Flag bonus.
            if (highImportanceSignal && !outOfOfficeIndicators)
            {
                actionScores[SweepAction.Flag] += 1.5;
                actionRationales[SweepAction.Flag].Add("Marked high importance");
            }

            if (mentionsPresent)
            {
                deadlineHeuristicWeight += 1.5;
                actionRationales[SweepAction.Flag].Add("Contains @mention");
            }

            // At +9.0 this is the largest single Flag boost. It also lifts the cap and the damping
            // applied to automated mail.
            if (userMentioned)
            {
                actionScores[SweepAction.Flag] += 9.0;
                actionRationales[SweepAction.Flag].Add("Mentions you directly");
            }

            // End-of-day wording schedules the flag for today.
            if (eodIndicators)
            {
                // Only the schedule target is set here; the action is still chosen by the scores.
                if (!suggestion.SuggestedTarget.HasValue || suggestion.SuggestedTarget.Value == SweepScheduleTarget.Unspecified)
                {
                    suggestion.SuggestedTarget = SweepScheduleTarget.Today;
                }
            }

            // Questions in newsletter-like mail, or from no-reply senders, are not counted.
            if (questionDetected && !deleteIndicators && !automatedSender)
            {
                deadlineHeuristicWeight += 1.5;
                actionRationales[SweepAction.Flag].Add("Question detected");
            }

            // Each personal signal below is gated on the same set of automation flags, so a bulk
            // message that happens to use the user's name or a question gains nothing.
            if (bodyAnalysis.SenderNameAppearsInBody && !automatedTransactionalUpdate && !deleteIndicators && !deadlineNoteFoundInBody && !automatedSender)
            {
                deadlineHeuristicWeight += 0.5;
                actionScores[SweepAction.Delete] -= 0.8;
                actionScores[SweepAction.Archive] -= 0.4;
                actionRationales[SweepAction.Flag].Add("Sender referenced in body");
            }

            // Uses the stripped body. The named-in-body check below uses the example's body
            // instead.
            bool addressedByName = IsAddressedToUserByName(fullBody);
            if (addressedByName && !deadlineNoteFoundInBody && !deleteIndicators
                && !unsubscribeIndicators && !automatedTransactionalUpdate && !authenticationFail)
            {
                deadlineHeuristicWeight += 1.0;
                actionScores[SweepAction.Delete] -= 1.5;
                actionScores[SweepAction.Archive] -= 0.6;
                actionRationales[SweepAction.Flag].Add("Addressed to you by name");
            }

            bool namedInBody = IsUserNamedInBody(example?.Body);
            if (!addressedByName && !userMentioned && namedInBody && !deadlineNoteFoundInBody && !deleteIndicators
                && !automatedSender && !automatedTransactionalUpdate && !authenticationFail)
            {
                deadlineHeuristicWeight += 0.8;
                actionScores[SweepAction.Delete] -= 0.5;
                actionRationales[SweepAction.Flag].Add("You are named in the message");
            }

            bool userIsSoleTo = example != null && example.UserIsSoleTo;
            bool userInToRecipient = example != null && example.UserInTo;
            if (userIsSoleTo && !deadlineNoteFoundInBody && !deleteIndicators
                && !automatedSender && !automatedTransactionalUpdate)
            {
                deadlineHeuristicWeight += 1.0;
                actionScores[SweepAction.Archive] -= 0.5;
                actionRationales[SweepAction.Flag].Add("Sent directly to you");
            }

            // Personal means sole To recipient who is greeted by name or asked a question, or a To
            // recipient greeted by name, with no automation signal.
            bool personalMessage = !deadlineNoteFoundInBody && !deleteIndicators && !automatedSender
                && !automatedTransactionalUpdate && !authenticationFail
                && (userIsSoleTo && (addressedByName || questionDetected) || userInToRecipient && addressedByName);
            // Example: the user is the sole To recipient, is greeted by name, and there is no
            // automation sign. Flag gains 2.0, Archive and Delete lose 0.8 each, and later the
            // model's Archive and Delete weights are cut to 40%.
            if (personalMessage)
            {
                actionScores[SweepAction.Flag] += 2.0;
                actionScores[SweepAction.Archive] -= 0.8;
                actionScores[SweepAction.Delete] -= 0.8;
                actionRationales[SweepAction.Flag].Add("Personal message addressed to you");
            }

            // Excludes personal messages so the colleague bonus and the personal bonus do not
            // stack.
            if (userIsSoleTo && senderInternal
                && !deadlineNoteFoundInBody && !deleteIndicators && !automatedSender
                && !automatedTransactionalUpdate && !personalMessage)
            {
                actionScores[SweepAction.Flag] += 1.5;
                actionScores[SweepAction.Archive] -= 0.5;
                actionRationales[SweepAction.Flag].Add("Direct message from a colleague");
            }

            // Adds 1.0 to Flag directly, on top of the capped body-date bonus.
            if (extractedBodyDueDate.HasValue && userIsSoleTo && !deadlineNoteFoundInBody && !deleteIndicators
                && !unsubscribeIndicators && !automatedTransactionalUpdate)
            {
                actionScores[SweepAction.Flag] += 1.0;
                actionRationales[SweepAction.Flag].Add("Deadline in a message directly to you");
            }

            if (example != null && example.AttachmentCount > 0 && !deadlineNoteFoundInBody && !deleteIndicators
                && !automatedSender && !automatedTransactionalUpdate)
            {
                deadlineHeuristicWeight += 0.5;
                actionRationales[SweepAction.Flag].Add("Has attachments");
            }

            if (holdIndicators)
            {
                actionScores[SweepAction.Archive] += 1.5;
                actionRationales[SweepAction.Archive].Add("Reference keywords");
            }

            if (userInCc)
            {
                actionScores[SweepAction.Archive] += 2.6;
                actionScores[SweepAction.Delete] -= 1.2;
                actionScores[SweepAction.Flag] -= 0.8;
                actionRationales[SweepAction.Archive].Add("You are CC'd");
            }

            // Example: for an outside sender with the user on neither line, Archive and Delete
            // each gain 1.2 and Flag loses 0.8, so this signal alone does not separate Archive
            // from Delete.
            if (indirectRecipient)
            {
                if (senderInternal)
                {
                    actionScores[SweepAction.Archive] += 1.6;
                    actionScores[SweepAction.Flag] -= 0.4;
                    actionRationales[SweepAction.Archive].Add("Internal distribution list");
                }
                else
                {
                    actionScores[SweepAction.Archive] += 1.2;
                    actionScores[SweepAction.Delete] += 1.2;
                    actionScores[SweepAction.Flag] -= 0.8;
                    actionRationales[SweepAction.Archive].Add("You are not on To or CC");
                    actionRationales[SweepAction.Delete].Add("You are not on To or CC");
                }
            }

            // Quoted reply history pushes strongly off Delete and adds to both the Archive score
            // and the capped Flag bonus.
            if (threadIndicators)
            {
                actionScores[SweepAction.Delete] -= 2.4;
                actionScores[SweepAction.Archive] += 0.9;
                deadlineHeuristicWeight += 0.9;
                actionRationales[SweepAction.Archive].Add("Conversation thread detected");
                actionRationales[SweepAction.Flag].Add("Conversation thread detected");
            }

            // Needs both a reply or forward subject and reply headers; a subject prefix alone is
            // not enough.
            if (MyPA.Planning.ConversationText.IsReplyOrForward(subjectText) && replyHeaders)
            {
                actionScores[SweepAction.Delete] -= 2.3;
                actionScores[SweepAction.Archive] += 1.0;
                deadlineHeuristicWeight += 1.0;
                actionRationales[SweepAction.Archive].Add("Reply or forward detected");
                actionRationales[SweepAction.Flag].Add("Reply or forward detected");
            }

            if (realMailClientHeader && !outOfOfficeIndicators && !deadlineNoteFoundInBody)
            {
                actionScores[SweepAction.Delete] -= 2.0;
                deadlineHeuristicWeight += 0.7;
                actionRationales[SweepAction.Flag].Add("Sent from personal mail client");
            }

            // Internal mail without automation signals is pushed strongly off Delete; internal
            // automated mail gets a smaller push unless it is an out-of-office or a system notice.
            if (senderInternal && !deadlineNoteFoundInBody)
            {
                actionScores[SweepAction.Delete] -= 3.2;
                actionScores[SweepAction.Archive] += 0.5;
                deadlineHeuristicWeight += 0.5;
                actionRationales[SweepAction.Archive].Add("Sender from your organisation");
                actionRationales[SweepAction.Flag].Add("Sender from your organisation");
            }
            else if (senderInternal && !outOfOfficeIndicators && !systemNotification)
            {
                actionScores[SweepAction.Delete] -= 1.8;
                actionScores[SweepAction.Archive] += 1.0;
                actionRationales[SweepAction.Archive].Add("Internal sender");
            }

            // Action wording only counts when the user is targeted directly and the mail shows no
            // bulk or transactional sign.
            bool actionRequiredPresent =
                    (userIsSoleTo || addressedByName || namedInBody || userMentioned)
                    && !authenticationFail && !unsubscribeIndicators && !knownEmailServiceSender
                    && !newsletterAddress && !deleteIndicators && !automatedTransactionalUpdate
                    && (ContainsAny(subjectText, ActionRequiredIndicators)
                        || ContainsAny(example?.Body, ActionRequiredIndicators));

            if (actionRequiredPresent)
            {
                actionScores[SweepAction.Flag] += 2.5;
                actionScores[SweepAction.Delete] -= 1.5;
                actionScores[SweepAction.Archive] -= 0.5;
                actionRationales[SweepAction.Flag].Add("Action requested of you");
            }

            // The deadline-style signals share one capped bonus: however many fire, Flag gains at
            // most 1.5. Example: mention 1.5 plus question 1.5 adds 1.5, not 3.0.
            if (deadlineHeuristicWeight > 0)
            {
                actionScores[SweepAction.Flag] += Math.Min(deadlineHeuristicWeight, 1.5);
            }

            // This condition is repeated below for the likelihood damping; the two blocks must
            // stay in step or the heuristic and model sides will disagree about automated mail.
            if (deadlineNoteFoundInBody &&
                !userMentioned && !suggestion.IsFlagged && !actionRequiredPresent && !hasStrongSenderEvidence)
            {
                // Automated mail not clearly addressed to the user is kept off the flag path.
                actionScores[SweepAction.Flag] = Math.Min(actionScores[SweepAction.Flag], -2.5);
                actionScores[SweepAction.Delete] += 1.5;
                actionScores[SweepAction.Archive] -= 0.6;
            }

            // The model's suggestion is recorded under its own action's list, so it only reaches
            // the reason when that action is chosen.
            if (prediction != null && prediction.Action != SweepAction.Unspecified &&
                actionRationales.TryGetValue(prediction.Action, out var modelList))
            {
                modelList.Add($"Model suggests {prediction.Action} ({prediction.ActionConfidence:P0})");
            }

            // Softmax of the heuristic scores. Example: scores Delete 2.1, Archive 0.1, Flag 0.1
            // give weights e^0, e^-2, e^-2, about 0.79, 0.11, 0.11 after normalising.
            var prior = NormalizePriorFromScores(actionScores);
            // With no prediction every action gets the same smoothing value, so the likelihood is
            // uniform and the prior alone decides.
            var likelihood = BuildModelLikelihood(prediction, actionScores.Keys);

            // Cuts the model's Flag weight to 15% and Archive to 50% for automated mail, so a
            // confident model cannot bring it back onto the flag path. The likelihood is not
            // renormalised; CombineDistributions normalises the product.
            if (deadlineNoteFoundInBody &&
                !userMentioned && !suggestion.IsFlagged && !actionRequiredPresent && !hasStrongSenderEvidence)
            {
                if (likelihood.ContainsKey(SweepAction.Flag))
                {
                    likelihood[SweepAction.Flag] *= 0.15;
                }
                if (likelihood.ContainsKey(SweepAction.Archive))
                {
                    likelihood[SweepAction.Archive] *= 0.5;
                }
            }

            // Personal, addressed correspondence is damped away from archive and delete.
            if (personalMessage && !suggestion.IsFlagged)
            {
                if (likelihood.ContainsKey(SweepAction.Archive)) { likelihood[SweepAction.Archive] *= 0.4; }
                if (likelihood.ContainsKey(SweepAction.Delete)) { likelihood[SweepAction.Delete] *= 0.4; }
            }

            // Example: prior Delete 0.79 and Flag 0.11 against likelihood Delete 0.1 and Flag 0.8
            // give 0.079 and 0.088, so Flag wins although the heuristics favoured Delete.
            var combined = CombineDistributions(prior, likelihood);
            // If several actions tie, the first in dictionary order wins; an empty result gives
            // default(SweepAction), which the fallback below treats as unspecified.
            var selected = combined.OrderByDescending(pair => pair.Value).Select(pair => pair.Key).FirstOrDefault();
            if (selected == SweepAction.Unspecified || !actionScores.ContainsKey(selected))
            {
                selected = actionScores.OrderByDescending(pair => pair.Value).Select(pair => pair.Key).FirstOrDefault();
            }

            // Notes are added only to the chosen action's list, which is the only list shown.
            if (prediction?.ActionProbabilities != null &&
                prediction.ActionProbabilities.TryGetValue(selected, out var likelihoodForSelected) &&
                actionRationales.TryGetValue(selected, out var selectedRationale))
            {
                selectedRationale.Add($"Model likelihood {likelihoodForSelected:P0}");
            }

            if (prior.TryGetValue(selected, out var priorForSelected) &&
                actionRationales.TryGetValue(selected, out var priorRationale))
            {
                priorRationale.Add($"Heuristic prior {priorForSelected:P0}");
            }

            // A zero or missing probability is reported as 0.5; confidence is held between 0.5 and
            // 0.99, then raised to the model's own confidence when both agree.
            if (!combined.TryGetValue(selected, out var selectedProbability) || selectedProbability <= 0)
            {
                selectedProbability = 0.5;
            }
            // Example: a combined value of 0.995 is capped at 0.99. A model confidence of 0.997
            // for the same action then raises it to 0.997.
            double confidence = Math.Max(0.5, Math.Min(0.99, selectedProbability));
            if (prediction != null && selected == prediction.Action)
            {
                confidence = Math.Max(confidence, prediction.ActionConfidence);
            }

            suggestion.SuggestedAction = selected;
            suggestion.Confidence = confidence;
            // Cleared so that a purely scored decision logs no rule. ApplyThreadState may set one
            // afterwards.
            suggestion.TriggeredRule = null;

            // Only the chosen action's reasons are shown; the switch supplies a default reason
            // when none were gathered.
            var rationaleParts = actionRationales[selected];
            if (rationaleParts.Count == 0)
            {
                rationaleParts.Add(selected switch
                {
                    SweepAction.Delete => "Default delete",
                    SweepAction.Flag => "Default flag",
                    SweepAction.Hold => "Default hold",
                    SweepAction.Leave => "Default leave",
                    SweepAction.Complete => "Default complete",
                    _ => "Default archive"
                });
            }

            // Example: the notes 'Newsletter keywords' and 'Contains unsubscribe option' become
            // 'Newsletter keywords, Contains unsubscribe option'.
            suggestion.Reason = BuildReason(rationaleParts.ToArray());

            // Only a flag keeps a schedule; every other action clears dates, duration, priority
            // and intensity, including any due date taken from the body above.
            if (selected == SweepAction.Flag)
            {
                // Model flag details are fetched only once a flag is chosen, so other actions
                // never pay for the second prediction.
                EnsureModelFlagDetails(suggestion, example);
                ApplyModelFlagDetails(suggestion, false);
                // Passes the unrounded action indicator as the urgency input, so end-of-day
                // wording, flag wording or high importance all count as urgent.
                PopulateScheduleForFlagIfNeeded(
                    suggestion,
                    actionIndicatorPresent,
                    suggestion.Subject,
                    suggestion.BodyPreview,
                    bodyAnalysis.QuestionCount,
                    example.UserIsSoleTo,
                    bodyAnalysis.HasBulletIndicators,
                    bodyAnalysis.WordCount);
            }
            else
            {
                suggestion.SuggestedStartDate = null;
                suggestion.SuggestedDueDate = null;
                suggestion.SuggestedDurationMinutes = 0;
                suggestion.SuggestedPriority = null;
                suggestion.SuggestedIntensity = null;
            }
        }

        /// <summary>
        /// Matches by lowercase substring, so short options also match inside longer words.
        /// </summary>
        private static bool ContainsAny(string text, IEnumerable<string> options)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            // The text is lowercased but the options are not, so every option list passed here
            // must already be lowercase.
            string lower = text.ToLowerInvariant();
            return options.Any(option => !string.IsNullOrWhiteSpace(option) && lower.Contains(option));
        }

        /// <summary>
        /// The plain body is preferred; HTML is used only when it is empty, with tags removed but
        /// entities left as written.
        /// </summary>
        private static string GetFullBodyText(Microsoft.Office.Interop.Outlook.MailItem mail)
        {
            if (mail == null)
            {
                return string.Empty;
            }

            try
            {
                // A failure to read the plain body is swallowed, and the HTML body is tried next.
                string body = mail.Body;
                if (!string.IsNullOrWhiteSpace(body))
                {
                    return body;
                }
            }
            catch
            {
            }

            try
            {
                string html = mail.HTMLBody;
                if (!string.IsNullOrWhiteSpace(html))
                {
                    return StripHtmlTags(html);
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        private static string StripHtmlTags(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return string.Empty;
            }

            var chars = new System.Text.StringBuilder(html.Length);
            bool insideTag = false;

            // Example: '<p>Hi</p>\n<b>there</b>' becomes 'Hi there'. Line breaks turn into spaces,
            // so the result is a single line for the line-based checks.
            foreach (char ch in html)
            {
                if (ch == '<')
                {
                    insideTag = true;
                    continue;
                }
                if (ch == '>')
                {
                    insideTag = false;
                    continue;
                }
                if (!insideTag)
                {
                    chars.Append(ch == '\r' || ch == '\n' ? ' ' : ch);
                }
            }

            return chars.ToString();
        }

        private static bool IsSenderFromSameOrganization(string senderAddress, SweepLearningExample example)
        {
            // An address without '@', such as an Exchange distinguished name, has no domain and is
            // never treated as internal.
            string senderDomain = ExtractDomain(senderAddress);
            if (string.IsNullOrEmpty(senderDomain) || example == null)
            {
                return false;
            }
            if (MyPA.MachineLearning.SweepGenericDomains.IsGeneric(senderDomain))
            {
                // Sharing a public mail provider's domain says nothing about the organisation.
                return false;
            }
            string[] userDomains = example.UserDomains ?? Array.Empty<string>();
            foreach (var candidate in userDomains)
            {
                if (DomainsMatch(senderDomain, candidate))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Subdomains match in either direction. Example: "mail.example.org" matches "example.org".
        /// </summary>
        private static bool DomainsMatch(string domain, string candidate)
        {
            if (string.IsNullOrEmpty(domain) || string.IsNullOrEmpty(candidate))
            {
                return false;
            }
            if (string.Equals(domain, candidate, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // The leading dot stops 'notexample.org' from matching 'example.org'.
            return domain.EndsWith("." + candidate, StringComparison.OrdinalIgnoreCase) ||
                   candidate.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Drops a scheme prefix such as "mailto:" and returns the lowercase part after the last
        /// "@"; null when there is no domain.
        /// </summary>
        private static string ExtractDomain(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                return null;
            }
            string clean = address.Trim().Trim('"', '\'', '<', '>', ' ');
            int colon = clean.IndexOf(':');
            if (colon >= 0 && colon < clean.Length - 1)
            {
                clean = clean.Substring(colon + 1);
            }
            int at = clean.LastIndexOf('@');
            // An '@' in last place, as in 'user@', also gives null.
            if (at < 0 || at >= clean.Length - 1)
            {
                return null;
            }
            return clean.Substring(at + 1).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Only the first 200 non-empty lines are examined, so very long bodies stay cheap.
        /// </summary>
        private static bool LooksLikeConversationThread(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            int consecutiveHeaders = 0;

            for (int i = 0; i < Math.Min(lines.Length, 200); i++)
            {
                // Quote markers and indentation are removed first, so a quoted header line is
                // matched like an unquoted one.
                var trimmed = lines[i].TrimStart('>', ' ', '\t');
                if (trimmed.Length == 0)
                {
                    continue;
                }

                var lower = trimmed.ToLowerInvariant();
                // A single boundary line is enough on its own.
                if (SweepEmailTextProcessor.ConversationBoundaryIndicators.Any(indicator => lower.Contains(indicator)))
                {
                    return true;
                }
                // Two header lines in a row make a quoted header block.
                if (SweepEmailTextProcessor.ConversationHeaderIndicators.Any(indicator => lower.StartsWith(indicator)))
                {
                    consecutiveHeaders++;
                    if (consecutiveHeaders >= 2)
                    {
                        return true;
                    }
                }
                else
                {
                    consecutiveHeaders = 0;
                }
            }

            return false;
        }

        /// <summary>
        /// Fills the flag schedule in a fixed order: body date, the message's own flag dates, model
        /// target and dates, target inferred from dates, wording in subject and preview, then a
        /// fallback. Each step runs only while the target is still empty, so earlier sources win.
        /// </summary>
        private void PopulateScheduleForFlagIfNeeded(
            SweepSuggestion suggestion,
            bool isUrgent,
            string subjectText,
            string bodyText,
            int questionCount,
            bool directToMe,
            bool hasBulletIndicators,
            int bodyWordCount)
        {
            if (suggestion.SuggestedAction != SweepAction.Flag)
            {
                return;
            }

            // Content-derived dates are settled first, before the flagged-message check below can
            // return early.
            if (suggestion.HasContentDerivedSchedule)
            {
                var today = DateTime.Today;
                // A body date already in the past becomes today, so a late message is not
                // scheduled into the past.
                if (suggestion.SuggestedDueDate.HasValue && suggestion.SuggestedDueDate.Value < today)
                {
                    // Example: a body date of last Monday, scanned on Wednesday, becomes today
                    // with target Today.
                    suggestion.SuggestedStartDate = today;
                    suggestion.SuggestedDueDate = today;
                    suggestion.SuggestedTarget = SweepScheduleTarget.Today;
                }
                else
                {
                    if (suggestion.SuggestedDueDate.HasValue && !suggestion.SuggestedStartDate.HasValue)
                    {
                        suggestion.SuggestedStartDate = suggestion.SuggestedDueDate;
                    }
                    // A future body date gets a start equal to its due date and target Custom,
                    // which the final recompute leaves alone.
                    suggestion.SuggestedTarget = SweepScheduleTarget.Custom;
                }
            }

            // A message that is already flagged and has dates keeps them exactly; duration,
            // priority and intensity are then left as they were.
            if (suggestion.IsFlagged && (suggestion.SuggestedStartDate.HasValue || suggestion.SuggestedDueDate.HasValue))
            {
                return;
            }

            // The model target fills in only when no earlier source set one.
            if (!suggestion.SuggestedTarget.HasValue || suggestion.SuggestedTarget == SweepScheduleTarget.Unspecified)
            {
                if (suggestion.ModelTarget.HasValue && suggestion.ModelTarget.Value != SweepScheduleTarget.Unspecified)
                {
                    suggestion.SuggestedTarget = suggestion.ModelTarget.Value;
                }
            }

            if (!suggestion.SuggestedStartDate.HasValue && suggestion.ModelStartDate.HasValue)
            {
                suggestion.SuggestedStartDate = suggestion.ModelStartDate;
            }

            if (!suggestion.SuggestedDueDate.HasValue && suggestion.ModelDueDate.HasValue)
            {
                suggestion.SuggestedDueDate = suggestion.ModelDueDate;
            }

            // Dates from the flag or the model that arrive without a target get one derived from
            // them here.
            if (!suggestion.SuggestedTarget.HasValue || suggestion.SuggestedTarget == SweepScheduleTarget.Unspecified)
            {
                if (suggestion.SuggestedStartDate.HasValue && suggestion.SuggestedDueDate.HasValue)
                {
                    suggestion.SuggestedTarget = SweepScheduleHelper.DetermineScheduleTarget(
                        suggestion.ReceivedTime,
                        suggestion.SuggestedStartDate.Value,
                        suggestion.SuggestedDueDate.Value,
                        true);
                }
            }

            if (!suggestion.SuggestedTarget.HasValue || suggestion.SuggestedTarget == SweepScheduleTarget.Unspecified)
            {
                // Keywords are read from the subject and the 200-character preview only, not from
                // the whole body.
                var keywordTarget = DetectKeywordTarget(subjectText, bodyText);
                if (keywordTarget.HasValue)
                {
                    suggestion.SuggestedTarget = keywordTarget.Value;
                }
            }

            if (!suggestion.SuggestedTarget.HasValue || suggestion.SuggestedTarget == SweepScheduleTarget.Unspecified)
            {
                suggestion.SuggestedTarget = DetermineFallbackTarget(
                    isUrgent,
                    suggestion.HasAttachments,
                    suggestion.AttachmentCount,
                    hasBulletIndicators,
                    bodyWordCount,
                    suggestion.ReceivedTime,
                    questionCount,
                    directToMe);
            }

            if (!suggestion.HasContentDerivedSchedule
                && suggestion.SuggestedTarget.HasValue
                && suggestion.SuggestedTarget != SweepScheduleTarget.Unspecified)
            {
                // Target dates are computed from the received time. The start is then moved for
                // working days and late arrival, and an existing due date is kept.
                var (start, due) = SweepScheduleHelper.ResolveDates(suggestion.ReceivedTime, suggestion.SuggestedTarget.Value);
                var adjustedStart = AdjustStartForTiming(start, suggestion.ReceivedTime, isUrgent, directToMe);
                // The start only moves later, never earlier, than the adjusted target start.
                if (!suggestion.SuggestedStartDate.HasValue || suggestion.SuggestedStartDate.Value < adjustedStart)
                {
                    suggestion.SuggestedStartDate = adjustedStart;
                }
                if (!suggestion.SuggestedDueDate.HasValue)
                {
                    suggestion.SuggestedDueDate = due;
                }
            }

            if (!suggestion.SuggestedStartDate.HasValue)
            {
                // Example: mail received last week with no dates starts today, and mail received
                // today also starts today; each is then moved to a working day and adjusted for
                // timing.
                DateTime fallbackStart =
                    suggestion.ReceivedTime.Date < DateTime.Today ? DateTime.Today : suggestion.ReceivedTime.Date;
                var workingStart = SweepScheduleHelper.EnsureWorkingDay(fallbackStart);
                suggestion.SuggestedStartDate = AdjustStartForTiming(workingStart, suggestion.ReceivedTime, isUrgent, directToMe);
            }

            // A due date is filled from the start only after every other source has failed.
            if (!suggestion.SuggestedDueDate.HasValue && suggestion.SuggestedStartDate.HasValue)
            {
                suggestion.SuggestedDueDate = suggestion.SuggestedStartDate;
            }

            // Keeps the due date on or after the start.
            if (suggestion.SuggestedStartDate.HasValue && suggestion.SuggestedDueDate.HasValue &&
                suggestion.SuggestedDueDate.Value < suggestion.SuggestedStartDate.Value)
            {
                suggestion.SuggestedDueDate = suggestion.SuggestedStartDate;
            }

            if (suggestion.SuggestedDurationMinutes <= 0)
            {
                if (suggestion.ModelDurationMinutes.HasValue)
                {
                    suggestion.SuggestedDurationMinutes = ClampToWorkDurations(suggestion.ModelDurationMinutes.Value);
                }
            }
            if (suggestion.SuggestedDurationMinutes <= 0)
            {
                suggestion.SuggestedDurationMinutes = DefaultEmailDurationMinutes;
            }
            // Snaps the duration to the nearest allowed length. Example: 25 lies between 20 and 30
            // at equal distance, and the tie goes to the shorter, 20.
            suggestion.SuggestedDurationMinutes = ClampToWorkDurations(suggestion.SuggestedDurationMinutes);

            // Priority stays null when the model has none; only intensity has a default.
            if (!suggestion.SuggestedPriority.HasValue)
            {
                if (suggestion.ModelPriority.HasValue)
                {
                    suggestion.SuggestedPriority = suggestion.ModelPriority;
                }
            }

            if (!suggestion.SuggestedIntensity.HasValue)
            {
                if (suggestion.ModelIntensity.HasValue)
                {
                    suggestion.SuggestedIntensity = suggestion.ModelIntensity;
                }
            }
            if (!suggestion.SuggestedIntensity.HasValue)
            {
                suggestion.SuggestedIntensity = DefaultIntensityLevel;
            }

            // Recomputes the target from the final dates so the label matches them;
            // content-derived schedules keep Custom or Today.
            if (!suggestion.HasContentDerivedSchedule && suggestion.SuggestedStartDate.HasValue && suggestion.SuggestedDueDate.HasValue)
            {
                suggestion.SuggestedTarget = SweepScheduleHelper.DetermineScheduleTarget(
                    suggestion.ReceivedTime,
                    suggestion.SuggestedStartDate.Value,
                    suggestion.SuggestedDueDate.Value,
                    true);
            }
        }

        /// <summary>
        /// The order matters: "by tomorrow" must be checked before "tomorrow", and "next friday"
        /// before "next week", or the broader phrase would win. Matching is by substring, so "cob"
        /// or "eod" inside longer words also hit.
        /// </summary>
        private static SweepScheduleTarget? DetectKeywordTarget(string subjectText, string bodyText)
        {
            // Subject and preview are joined and lowercased once for all seven checks.
            string combined = BuildNormalizedText(subjectText, bodyText);
            if (string.IsNullOrEmpty(combined))
            {
                return null;
            }

            // Example: 'Can you send this by tomorrow?' matches no Today phrase, so 'by tomorrow'
            // gives ByTomorrow before plain 'tomorrow' is tried.
            if (ContainsAny(combined, TodayScheduleIndicators)) return SweepScheduleTarget.Today;
            if (ContainsAny(combined, ByTomorrowIndicators)) return SweepScheduleTarget.ByTomorrow;
            if (ContainsAny(combined, NextDayIndicators)) return SweepScheduleTarget.Tomorrow;
            if (ContainsAny(combined, NextWeekDeadlineIndicators)) return SweepScheduleTarget.ByEndOfNextWeek;
            if (ContainsAny(combined, NextWeekIndicators)) return SweepScheduleTarget.NextWeek;
            if (ContainsAny(combined, ThisWeekIndicators)) return SweepScheduleTarget.ThisWeek;
            if (ContainsAny(combined, MonthIndicators)) return SweepScheduleTarget.ThisMonth;

            return null;
        }

        /// <summary>
        /// Chooses a target when nothing else did. Urgent goes to today; one question sent directly
        /// or two or more go to tomorrow or by tomorrow; attachments, bullets or over 450 words go
        /// to this week; older mail waits longer.
        /// </summary>
        private static SweepScheduleTarget DetermineFallbackTarget(
            bool isUrgent,
            bool hasAttachments,
            int attachmentCount,
            bool hasBullets,
            int wordCount,
            DateTime receivedTime,
            int questionCount,
            bool directToMe)
        {
            if (isUrgent) return SweepScheduleTarget.Today;
            // Example: two questions and one attachment give ByTomorrow, while one question sent
            // directly with no attachment gives Tomorrow.
            if (questionCount >= 2 || (questionCount == 1 && directToMe))
            {
                if (attachmentCount <= 0)
                    return SweepScheduleTarget.Tomorrow;
                return SweepScheduleTarget.ByTomorrow;
            }
            if (hasAttachments)
            {
                // Example: one attachment and no bullets gives ByTomorrow, while three attachments
                // give ThisWeek.
                if (attachmentCount > 2 || hasBullets)
                    return SweepScheduleTarget.ThisWeek;
                return SweepScheduleTarget.ByTomorrow;
            }
            if (hasBullets || wordCount > 450)
                return SweepScheduleTarget.ThisWeek;

            // Age is measured from the working day of receipt. Example: received on a Saturday
            // counts from the following Monday when EnsureWorkingDay moves forward.
            var received = SweepScheduleHelper.EnsureWorkingDay(receivedTime.Date);
            // Example: received on a Monday and scanned the following Thursday gives 3 days, so
            // ThisWeek.
            double ageDays = (DateTime.Today - received).TotalDays;
            if (ageDays >= 7) return SweepScheduleTarget.ByEndOfNextWeek;
            if (ageDays >= 3) return SweepScheduleTarget.ThisWeek;

            // Mail received on a Thursday or Friday that was not sent directly, asks nothing and
            // has no attachment waits for next week.
            if (!directToMe && questionCount == 0 && !hasAttachments)
            {
                DayOfWeek day = received.DayOfWeek;
                if (day == DayOfWeek.Thursday || day == DayOfWeek.Friday)
                    return SweepScheduleTarget.NextWeek;
            }

            if (!directToMe) return SweepScheduleTarget.ThisWeek;

            return SweepScheduleTarget.Tomorrow;
        }

        /// <summary>
        /// The start is never before today or the day of receipt. Non-urgent mail received at or
        /// after 15:00, or at or after 13:00 when not sent directly, moves to the next working day.
        /// </summary>
        private static DateTime AdjustStartForTiming(
            DateTime start,
            DateTime receivedTime,
            bool isUrgent,
            bool directToMe)
        {
            // earliest is today or the day of receipt, whichever is later, moved to a working day.
            var earliest = SweepScheduleHelper.EnsureWorkingDay(receivedTime.Date < DateTime.Today ? DateTime.Today : receivedTime.Date);
            var adjusted = SweepScheduleHelper.EnsureWorkingDay(start);

            if (adjusted < earliest)
            {
                adjusted = earliest;
            }

            if (!isUrgent)
            {
                // Example: non-urgent mail received at 16:10 moves one working day later whoever
                // it was sent to. At 14:00, only mail not sent directly moves.
                if (receivedTime.Hour >= 15)
                {
                    adjusted = SweepScheduleHelper.NextWorkingDay(adjusted);
                }
                else if (!directToMe && receivedTime.Hour >= 13)
                {
                    adjusted = SweepScheduleHelper.NextWorkingDay(adjusted);
                }
            }

            return adjusted;
        }

        /// <summary>
        /// Any exception, not only COM ones, gives the fallback value.
        /// </summary>
        private static T SafeGet<T>(Func<T> getter, T defaultValue)
        {
            try
            {
                return getter();
            }
            catch
            {
                return defaultValue;
            }
        }

        private HashSet<string> ExtractMentions(string subject, string body)
        {
            // The set ignores case and values are lowercased too, so '@Sam' and '@sam' give one
            // entry.
            var mentions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            void AddMentions(string text)
            {
                if (string.IsNullOrWhiteSpace(text))
                {
                    return;
                }
                foreach (System.Text.RegularExpressions.Match match in MentionRegex.Matches(text))
                {
                    if (!match.Success || match.Groups.Count <= 1)
                    {
                        continue;
                    }
                    var value = match.Groups[1].Value;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        mentions.Add(value.ToLowerInvariant());
                    }
                }
            }

            AddMentions(subject);
            AddMentions(body);

            return mentions;
        }

        // Whether the opening of the body addresses the user by name: one of the user's name
        // tokens among the first eight words, after a greeting or within the first three words.
        private bool IsAddressedToUserByName(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return false;
            }

            EnsureUserMentionsCached();
            if (_userMentionTokens == null || _userMentionTokens.Count == 0)
            {
                return false;
            }

            const int windowChars = 120;
            // Only the first 120 characters are read, then split on spaces and punctuation.
            string head = body.Length > windowChars ? body.Substring(0, windowChars) : body;
            string[] tokens = head.Split(
                new[] { ' ', '\t', '\r', '\n', ',', ';', ':', '.', '!', '?', '"', '\'', '(', ')', '[', ']' },
                StringSplitOptions.RemoveEmptyEntries);

            int limit = Math.Min(tokens.Length, 8);
            bool greetingSeen = false;
            int userTokenIndex = -1;

            for (int i = 0; i < limit; i++)
            {
                var token = tokens[i].ToLowerInvariant();
                // A greeting word is never taken as the user's name token, even if the user's
                // tokens contain it.
                if (Array.IndexOf(GreetingWords, token) >= 0)
                {
                    greetingSeen = true;
                }
                else if (userTokenIndex < 0 && token.Length >= 3 && _userMentionTokens.Contains(token))
                {
                    userTokenIndex = i;
                }
            }

            if (userTokenIndex < 0)
            {
                return false;
            }

            // Example: 'Morning all, Sam' counts through the greeting, and 'Sam, see below' counts
            // because 'sam' is the first word. 'See the note from Sam' does not count, since 'sam'
            // is the fifth word and there is no greeting.
            return greetingSeen || userTokenIndex <= 2;
        }

        /// <summary>
        /// Looks for any name token of three or more letters in the first 1000 characters.
        /// </summary>
        private bool IsUserNamedInBody(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return false;
            }

            EnsureUserMentionsCached();
            if (_userMentionTokens == null || _userMentionTokens.Count == 0)
            {
                return false;
            }

            const int windowChars = 1000;
            string window = body.Length > windowChars ? body.Substring(0, windowChars) : body;
            string[] tokens = window.Split(
                new[] { ' ', '\t', '\r', '\n', ',', ';', ':', '.', '!', '?', '"', '\'', '(', ')', '[', ']', '/', '\\' },
                StringSplitOptions.RemoveEmptyEntries);

            foreach (var raw in tokens)
            {
                // Unlike the greeting check, any position within the first 1000 characters counts,
                // and tokens shorter than three characters are skipped.
                var token = raw.ToLowerInvariant();
                if (token.Length < 3)
                {
                    continue;
                }
                if (_userMentionTokens.Contains(token))
                {
                    return true;
                }
            }

            return false;
        }

        private bool IsUserMentioned(HashSet<string> mentions)
        {
            if (mentions == null || mentions.Count == 0)
            {
                return false;
            }

            // A mention counts when it equals any user token: a mailbox local part, a piece of an
            // identifier, or a display-name word.
            EnsureUserMentionsCached();
            foreach (var mention in mentions)
            {
                if (_userMentionTokens.Contains(mention))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds the user's name and mention tokens once for the life of the engine; they are not
        /// cleared by a new scan.
        /// </summary>
        private void EnsureUserMentionsCached()
        {
            if (_userMentionTokens != null)
            {
                return;
            }

            // Both sets are created before any COM call, so a failure part way through still
            // leaves them non-null, and the cache is not rebuilt later.
            _userIdentifiers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _userMentionTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            Microsoft.Office.Interop.Outlook.NameSpace session = null;
            try
            {
                session = _outlookApp?.Session;
            }
            catch
            {
                session = null;
            }

            if (session != null)
            {
                Microsoft.Office.Interop.Outlook.Accounts accounts = null;
                try
                {
                    accounts = session.Accounts;
                    if (accounts != null)
                    {
                        // Each account adds its display name and SMTP address. A failing account
                        // is skipped and the rest continue.
                        for (int index = 1; index <= accounts.Count; index++)
                        {
                            Microsoft.Office.Interop.Outlook.Account account = null;
                            try
                            {
                                account = accounts[index];
                                if (account != null)
                                {
                                    AddUserIdentifier(account.DisplayName);
                                    AddUserIdentifier(account.SmtpAddress);
                                }
                            }
                            catch
                            {
                                // Ignore account retrieval errors.
                            }
                            finally
                            {
                                if (account != null)
                                {
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(account);
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // Ignore account enumeration issues.
                }
                finally
                {
                    if (accounts != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(accounts);
                    }
                }

                Microsoft.Office.Interop.Outlook.Recipient currentUser = null;
                Microsoft.Office.Interop.Outlook.AddressEntry userAddressEntry = null;
                Microsoft.Office.Interop.Outlook.ExchangeUser exchangeUser = null;
                try
                {
                    currentUser = session.CurrentUser;
                    if (currentUser != null)
                    {
                        AddUserIdentifier(currentUser.Name);
                        AddUserIdentifier(currentUser.Address);

                        userAddressEntry = currentUser.AddressEntry;
                        if (userAddressEntry != null)
                        {
                            AddUserIdentifier(userAddressEntry.Name);
                            AddUserIdentifier(userAddressEntry.Address);

                            // Only Exchange entries are asked for an Exchange user, which supplies
                            // the primary SMTP address and the alias.
                            if (string.Equals(userAddressEntry.Type, "EX", StringComparison.OrdinalIgnoreCase))
                            {
                                exchangeUser = userAddressEntry.GetExchangeUser();
                                if (exchangeUser != null)
                                {
                                    AddUserIdentifier(exchangeUser.Name);
                                    AddUserIdentifier(exchangeUser.PrimarySmtpAddress);
                                    AddUserIdentifier(exchangeUser.Alias);
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // Swallow COM failures and continue with any identifiers we already have.
                }
                finally
                {
                    if (exchangeUser != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(exchangeUser);
                    }
                    if (userAddressEntry != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(userAddressEntry);
                    }
                    if (currentUser != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(currentUser);
                    }
                }

                // The session is released here even though it came from the application object; it
                // is not used again below.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(session);
                session = null;
            }

            // Mention tokens are built after every identifier is collected, so pieces from all
            // sources end up in one set.
            foreach (var identifier in _userIdentifiers)
            {
                AddMentionTokens(identifier);
            }
        }

        private void AddUserIdentifier(string value)
        {
            string normalized = NormalizeIdentifier(value);
            if (string.IsNullOrEmpty(normalized))
            {
                return;
            }

            _userIdentifiers.Add(normalized);

            if (normalized.Contains("@"))
            {
                var emailName = normalized.Split('@')[0];
                if (!string.IsNullOrWhiteSpace(emailName))
                {
                    _userMentionTokens.Add(emailName);
                }
            }
        }

        /// <summary>
        /// Splits identifiers at dots, hyphens, underscores and "@"; pieces of one character are
        /// dropped.
        /// </summary>
        private void AddMentionTokens(string identifier)
        {
            if (string.IsNullOrWhiteSpace(identifier))
            {
                return;
            }

            var separators = new[] { ' ', '.', '-', '_', '@' };
            foreach (var raw in identifier.Split(separators, StringSplitOptions.RemoveEmptyEntries))
            {
                // Two-letter pieces are kept. Only @mentions can match them, since the two name
                // checks skip tokens under three letters.
                if (raw.Length >= 2)
                {
                    _userMentionTokens.Add(raw);
                }
            }
        }

        private static string NormalizeIdentifier(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            return value.Trim().ToLowerInvariant();
        }

        private static string BuildNormalizedText(string subjectText, string bodyText)
        {
            var sb = new System.Text.StringBuilder();

            if (!string.IsNullOrWhiteSpace(subjectText))
            {
                // The space keeps the subject's last word from running into the body's first word.
                sb.Append(subjectText);
                sb.Append(' ');
            }

            if (!string.IsNullOrWhiteSpace(bodyText))
            {
                sb.Append(bodyText);
            }

            if (sb.Length == 0)
            {
                return string.Empty;
            }

            return sb.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Returns the last date found, so a later date in the text wins over an earlier one.
        /// </summary>
        private static DateTime? ExtractLastDateFromBody(string bodyText)
        {
            if (string.IsNullOrWhiteSpace(bodyText))
            {
                return null;
            }

            // Line endings are unified to '\n' before the head lines are extracted.
            var sanitized = SweepEmailTextProcessor
                .StripUrls(bodyText)
                .Replace("\r\n", "\n")
                .Replace('\r', '\n');

            // Only the head of the conversation is searched for dates, not quoted older mail.
            var candidateLines = SweepEmailTextProcessor.ExtractConversationHeadLines(sanitized);
            if (candidateLines.Count == 0)
            {
                return null;
            }

            DateTime? lastDetected = null;

            foreach (var line in candidateLines)
            {
                var trimmed = (line ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(trimmed))
                {
                    continue;
                }

                // Every match is parsed in turn; an unparseable candidate is skipped and the last
                // good date stays.
                foreach (var match in DateCandidateRegex.Matches(trimmed))
                {
                    string candidate = ((System.Text.RegularExpressions.Match)match).Value.Trim();
                    // Skips "24/7" and "7/24", which look like dates but mean hours and days.
                    if (System.Text.RegularExpressions.Regex.IsMatch(candidate, @"^(24[/-]7|7[/-]24)$") ||
                        System.Text.RegularExpressions.Regex.IsMatch(candidate, @"^(24|7)[/-](24|7)$"))
                    {
                        continue;
                    }
                    if (TryParseDate(candidate, out var date))
                    {
                        lastDetected = date;
                    }
                }
            }

            return lastDetected;
        }

        /// <summary>
        /// Tries each culture in turn. The current culture comes first, so "09/10" follows local
        /// day-month order before US order.
        /// </summary>
        private static bool TryParseDate(string candidate, out DateTime date)
        {
            foreach (var culture in DateParsingCultures)
            {
                // AssumeLocal reads the text as local time. Only the date part of a successful
                // parse is returned.
                if (DateTime.TryParse(
                    candidate,
                    culture,
                    System.Globalization.DateTimeStyles.AllowLeadingWhite |
                    System.Globalization.DateTimeStyles.AllowTrailingWhite |
                    System.Globalization.DateTimeStyles.AllowInnerWhite |
                    System.Globalization.DateTimeStyles.AssumeLocal,
                    out var parsed))
                {
                    // A month and day without a year are placed in the current year.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(candidate, @"\b\d{4}\b"))
                    {
                        // Example: '6 Oct' has no four-digit year, so it is rebuilt as 6 October
                        // of the current year.
                        var monthDayMatch = System.Text.RegularExpressions.Regex.Match(
                            candidate,
                            @"^(?:\d{1,2}(?:st|nd|rd|th)?\s+)?(?<month>jan(?:uary)?|feb(?:ruary)?|mar(?:ch)?|apr(?:il)?|may|jun(?:e)?|jul(?:y)?|aug(?:ust)?|sept(?:ember)?|sep(?:tember)?|oct(?:ober)?|nov(?:ember)?|dec(?:ember)?)\.?\s+(?<day>\d{1,2})(?:st|nd|rd|th)?$",
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                        if (!monthDayMatch.Success)
                        {
                            monthDayMatch = System.Text.RegularExpressions.Regex.Match(
                                candidate,
                                @"^(?<day>\d{1,2})(?:st|nd|rd|th)?\s+(?<month>jan(?:uary)?|feb(?:ruary)?|mar(?:ch)?|apr(?:il)?|may|jun(?:e)?|jul(?:y)?|aug(?:ust)?|sept(?:ember)?|sep(?:tember)?|oct(?:ober)?|nov(?:ember)?|dec(?:ember)?)\.?$",
                                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        }

                        if (monthDayMatch.Success)
                        {
                            var monthValue = monthDayMatch.Groups["month"].Value;
                            if (int.TryParse(monthDayMatch.Groups["day"].Value, out var dayValue))
                            {
                                // The month index comes from its first three letters; "sept"
                                // becomes "sep".
                                int monthIndex = DateTime.ParseExact(
                                    monthValue.Substring(0, 3),
                                    "MMM",
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    System.Globalization.DateTimeStyles.AssumeLocal).Month;
                                int year = DateTime.Today.Year;
                                // An impossible day such as 31 April throws here, not return
                                // false.
                                var adjusted = new DateTime(year, monthIndex, dayValue);
                                date = adjusted;
                                return true;
                            }
                        }
                    }

                    // Candidates with a year, and numeric shapes such as '09/10', keep the
                    // culture's own reading.
                    date = parsed.Date;
                    return true;
                }
            }

            date = default;
            return false;
        }

        /// <summary>
        /// Rounds, clamps to 1 to 120 minutes, then snaps to an allowed length. Example: 37.6
        /// rounds to 38 and snaps to 45.
        /// </summary>
        private static int NormalizeDuration(float duration)
        {
            // A zero or negative prediction becomes the 2-minute default.
            var minutes = duration <= 0f ? DefaultEmailDurationMinutes : (int)Math.Round(duration);
            minutes = Math.Max(1, Math.Min(120, minutes));
            return ClampToWorkDurations(minutes);
        }

        private static int ClampToWorkDurations(int minutes)
        {
            if (minutes <= 0)
            {
                return WorkToDoDurations[0];
            }

            var closest = WorkToDoDurations[0];
            var smallestDelta = Math.Abs(minutes - closest);

            for (int index = 1; index < WorkToDoDurations.Length; index++)
            {
                var candidate = WorkToDoDurations[index];
                var delta = Math.Abs(candidate - minutes);
                // Example: 3 is 1 from 2 and 2 from 5, so it snaps to 2. 90 is 30 from both 60 and
                // 120, and the tie goes to 60. Anything above 120 gives 120.
                if (delta < smallestDelta || (delta == smallestDelta && candidate < closest))
                {
                    closest = candidate;
                    smallestDelta = delta;
                }
            }

            return closest;
        }

        /// <summary>
        /// Rounds the model value to the range 0 to 2; NaN gives no priority.
        /// </summary>
        private static int? NormalizePriority(float value)
        {
            if (float.IsNaN(value))
            {
                return null;
            }

            // Math.Round rounds halves to even. Example: 1.5 gives 2, 0.5 gives 0 and 2.5 gives 2.
            var priority = (int)Math.Round(value);
            // Example: -0.7 rounds to -1 and becomes 0, while 7 becomes 2.
            priority = Math.Max(0, Math.Min(2, priority));
            return priority;
        }

        /// <summary>
        /// Negative intensities mean none; values above 2 are capped at 2.
        /// </summary>
        private static int? NormalizeIntensity(float value)
        {
            if (float.IsNaN(value))
            {
                return null;
            }

            var intensity = (int)Math.Round(value);
            // Example: -0.4 rounds to 0 and is kept, while -0.6 rounds to -1 and gives null.
            if (intensity < 0)
            {
                return null;
            }

            if (intensity > 2)
            {
                intensity = 2;
            }

            return intensity;
        }

        private void PopulateMailInteractionState(SweepSuggestion suggestion, Microsoft.Office.Interop.Outlook.MailItem mail)
        {
            if (suggestion == null || mail == null)
            {
                return;
            }

            bool isUnread = SafeGet(() => mail.UnRead, true);
            suggestion.IsRead = !isUnread;

            suggestion.WasRepliedTo = WasMailRepliedOrForwarded(mail);

            var flagStatus = SafeGet(() => mail.FlagStatus, Microsoft.Office.Interop.Outlook.OlFlagStatus.olNoFlag);
            suggestion.IsFlagged = flagStatus == Microsoft.Office.Interop.Outlook.OlFlagStatus.olFlagMarked;

            // A flagged message keeps its own task dates; FlagDueBy stands in when a task date is
            // unset.
            if (suggestion.IsFlagged)
            {
                var taskStart = SafeGet(() => mail.TaskStartDate, DateTime.MinValue);
                // A year of 4000 or later is Outlook's placeholder for no date. DateTime.MinValue
                // marks a failed read.
                if (taskStart == DateTime.MinValue || taskStart.Year >= 4000)
                {
                    taskStart = SafeGet(() => mail.FlagDueBy, DateTime.MinValue);
                }
                if (taskStart != DateTime.MinValue && taskStart.Year < 4000)
                {
                    suggestion.SuggestedStartDate = taskStart;
                }

                var taskDue = SafeGet(() => mail.TaskDueDate, DateTime.MinValue);
                if (taskDue == DateTime.MinValue || taskDue.Year >= 4000)
                {
                    taskDue = SafeGet(() => mail.FlagDueBy, DateTime.MinValue);
                }
                if (taskDue != DateTime.MinValue && taskDue.Year < 4000)
                {
                    suggestion.SuggestedDueDate = taskDue;
                }

                // The status is 0 when it cannot be read.
                suggestion.SuggestedTaskStatus = SafeGet(() => Planner.GetMailItemTaskStatus(mail), 0);

                // A target is derived only when both dates are known. This runs before the
                // heuristics, so later steps find it already set.
                if (!suggestion.SuggestedTarget.HasValue && suggestion.SuggestedStartDate.HasValue && suggestion.SuggestedDueDate.HasValue)
                {
                    suggestion.SuggestedTarget = SweepScheduleHelper.DetermineScheduleTarget(
                        suggestion.ReceivedTime,
                        suggestion.SuggestedStartDate.Value,
                        suggestion.SuggestedDueDate.Value,
                        true);
                }
            }
        }

        private static bool WasMailRepliedOrForwarded(Microsoft.Office.Interop.Outlook.MailItem mail)
        {
            // PR_LAST_VERB_EXECUTED: 102 reply, 103 reply to all, 104 forward.
            if (mail == null)
            {
                return false;
            }

            Microsoft.Office.Interop.Outlook.PropertyAccessor accessor = null;
            try
            {
                accessor = mail.PropertyAccessor;
                if (accessor == null)
                {
                    return false;
                }

                const string lastVerbSchema = "http://schemas.microsoft.com/mapi/proptag/0x10810003";
                object result;
                try
                {
                    // A missing property throws, and that is read as not replied.
                    result = accessor.GetProperty(lastVerbSchema);
                }
                catch
                {
                    return false;
                }

                // Only the reply, reply-all and forward verbs count; other verbs leave it false.
                return result is int verb && (verb == 102 || verb == 103 || verb == 104);
            }
            catch
            {
            }
            finally
            {
                if (accessor != null && System.Runtime.InteropServices.Marshal.IsComObject(accessor))
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(accessor);
                }
            }

            // Reached when getting the accessor itself failed.
            return false;
        }

        /// <summary>
        /// Reads the conversation once per id, noting whether the user wrote in it, its flagged
        /// messages and linked tasks or appointments. Results are cached until the next scan or an
        /// arrival from the same conversation.
        /// </summary>
        private ThreadRead ReadThread(Microsoft.Office.Interop.Outlook.MailItem mail, string conversationId)
        {
            ThreadRead cached;
            if (!string.IsNullOrEmpty(conversationId) && _threadCache.TryGetValue(conversationId, out cached))
            {
                return cached;
            }

            var result = new ThreadRead();

            Microsoft.Office.Interop.Outlook.MAPIFolder folder = null;
            Microsoft.Office.Interop.Outlook.Store store = null;
            Microsoft.Office.Interop.Outlook.Conversation conversation = null;
            Microsoft.Office.Interop.Outlook.Table table = null;

            try
            {
                // The parent folder leads to the store, and through it to that store's sent folder
                // and ignored folders.
                folder = mail.Parent as Microsoft.Office.Interop.Outlook.MAPIFolder;
                store = folder?.Store;
                string storeId = store?.StoreID;
                string sentFolderId = string.IsNullOrEmpty(storeId) ? null : GetSentFolderEntryId(storeId, folder);
                var ignored = IgnoredFolderIds(storeId, store);
                // The swept folder comes from the session, so each flag can record whether it lies
                // in the folder being swept.
                string sweptFolderId = _conversationSession.FolderEntryId;
                string messageEntryId = SafeGet(() => mail.EntryID, null);

                // A null conversation or table leaves the result empty, but it is still cached.
                conversation = mail.GetConversation();
                table = conversation?.GetTable();
                if (table != null)
                {
                    // Columns are added one at a time so that a refused column does not lose the rest.
                    const string taskLinkColumn = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-LinkedTask/0x0000001F";
                    const string appointmentLinkColumn = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-LinkedAppointment/0x0000001F";
                    foreach (string columnNeeded in new[]
                    {
                        "EntryID", "Subject", "ReceivedTime", "SentOn",
                        FlagStatusColumn, ParentEntryIdColumn, SenderSmtpColumn, MessageFlagsColumn,
                        taskLinkColumn, appointmentLinkColumn
                    })
                    {
                        try { table.Columns.Add(columnNeeded); }
                        catch (Exception ex)
                        {
                            Logger.LogVerbose("A thread column was refused: " + columnNeeded + " (" + ex.Message + ")");
                        }
                    }

                    // Rows are read one at a time, each released in its own finally block, so a
                    // bad row is logged and skipped.
                    while (!table.EndOfTable)
                    {
                        Microsoft.Office.Interop.Outlook.Row row = null;
                        try
                        {
                            row = table.GetNextRow();
                            if (row == null)
                            {
                                break;
                            }

                            string entryId = RowText(row, "EntryID");
                            if (string.IsNullOrEmpty(entryId))
                            {
                                continue;
                            }

                            string parentId = RowHex(row, ParentEntryIdColumn);
                            int flags = RowNumber(row, MessageFlagsColumn);

                            // Unsent messages, such as drafts, are ignored.
                            if ((flags & UnsentFlag) != 0)
                            {
                                continue; // not yet sent
                            }
                            if (!string.IsNullOrEmpty(parentId) && ignored.Contains(parentId))
                            {
                                // Messages in ignored folders do not count.
                                continue;
                            }

                            // A message counts as sent when its parent is the store's sent folder.
                            // A null sent-folder id never equals a non-empty parent id.
                            bool isSent = !string.IsNullOrEmpty(parentId)
                                && string.Equals(parentId, sentFolderId, StringComparison.OrdinalIgnoreCase);

                            string sender = RowText(row, SenderSmtpColumn);
                            // The message being classified is left out, so a user's own message
                            // does not count as taking part.
                            if ((isSent || IsUserAddress(sender))
                                && !string.Equals(entryId, messageEntryId, StringComparison.OrdinalIgnoreCase))
                            {
                                // Another message in the conversation was written by the user.
                                result.UserInThread = true;
                            }

                            string taskLink = RowText(row, taskLinkColumn);
                            if (!string.IsNullOrWhiteSpace(taskLink) && !result.LinkedTaskKeys.Contains(taskLink, StringComparer.OrdinalIgnoreCase))
                            {
                                result.LinkedTaskKeys.Add(taskLink);
                            }
                            string appointmentLink = RowText(row, appointmentLinkColumn);
                            if (!string.IsNullOrWhiteSpace(appointmentLink) && !result.LinkedAppointmentKeys.Contains(appointmentLink, StringComparer.OrdinalIgnoreCase))
                            {
                                result.LinkedAppointmentKeys.Add(appointmentLink);
                            }

                            // Only messages with the marked flag are gathered as thread flags.
                            if (RowNumber(row, FlagStatusColumn) != FlagMarked)
                            {
                                continue;
                            }

                            // For the flag time, sent messages prefer SentOn; others prefer
                            // ReceivedTime and fall back to SentOn.
                            result.Flags.Add(new SweepThreadFlag
                            {
                                EntryId = entryId,
                                StoreId = storeId,
                                Subject = RowText(row, "Subject"),
                                When = (isSent ? RowMoment(row, "SentOn") : null) ?? RowMoment(row, "ReceivedTime") ?? RowMoment(row, "SentOn"),
                                InSentItems = isSent,
                                InSweptFolder = !string.IsNullOrEmpty(parentId) && string.Equals(parentId, sweptFolderId, StringComparison.OrdinalIgnoreCase)
                            });
                        }
                        catch (Exception ex)
                        {
                            Logger.LogVerbose("Skipped a row of a thread: " + ex.Message);
                        }
                        finally
                        {
                            if (row != null)
                            {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(row);
                            }
                        }
                    }
                }

                // Runs after the table is read, so completed flags are removed before the result
                // is cached.
                ReadFlagStatuses(result.Flags);
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Could not read the thread of '" + SafeGet(() => mail.Subject, string.Empty) + "': " + ex.Message);
            }
            finally
            {
                if (table != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(table);
                }
                if (conversation != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(conversation);
                }
                if (store != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(store);
                }
                if (folder != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(folder);
                }
            }

            // A conversation without id is read again for each message, not cached.
            if (!string.IsNullOrEmpty(conversationId))
            {
                // The cached result is shared by every later message of the conversation in this
                // scan, flag statuses included.
                _threadCache[conversationId] = result;
            }

            return result;
        }

        /// <summary>
        /// Reads current values for the flags found in the thread, from the planning store where the
        /// task is known and from the message itself otherwise. Completed ones are removed.
        /// </summary>
        private void ReadFlagStatuses(List<SweepThreadFlag> flags)
        {
            if (flags.Count == 0)
            {
                return;
            }

            Dictionary<string, OutlookTask> tasks = null;
            try
            {
                // Tasks are indexed by id, keeping the first of any duplicates. A failure leaves
                // tasks null, and every flag is then read from its mail item.
                tasks = Planner.Singleton?.Store?.Snapshot()?.Tasks?
                    .Where(k => k != null && !string.IsNullOrEmpty(k.Id))
                    .GroupBy(k => k.Id, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Could not read the store for a thread's flags: " + ex.Message);
            }

            // Walks backwards so removing a completed flag does not skip the next one.
            for (int i = flags.Count - 1; i >= 0; i--)
            {
                var flag = flags[i];
                OutlookTask task;
                // A flag is matched to a task by the flagged message's entry id.
                if (tasks != null && tasks.TryGetValue(flag.EntryId, out task))
                {
                    // Status 2 is treated as completed and 3 as waiting, matching the mail-item
                    // check below.
                    if (task.Status == 2)
                    {
                        flags.RemoveAt(i);
                        continue;
                    }
                    flag.IsWaiting = task.Status == 3;
                    // Years outside 1900 to 4000 are placeholders for no date.
                    if (task.DueDate.Year > 1900 && task.DueDate.Year < 4000) flag.DueDate = task.DueDate;
                    if (!string.IsNullOrWhiteSpace(task.Title)) flag.Subject = task.Title;
                    continue;
                }

                object found = null;
                try
                {
                    // Otherwise the flagged message itself is read from its own store.
                    found = _outlookApp.Session.GetItemFromID(flag.EntryId, flag.StoreId);
                    if (found is Microsoft.Office.Interop.Outlook.MailItem realMail)
                    {
                        // A real completion date means the flag was completed.
                        if (realMail.TaskCompletedDate.Year < 4000)
                        {
                            flags.RemoveAt(i);
                            continue;
                        }
                        flag.IsWaiting = Planner.GetMailItemTaskStatus(realMail) == 3;
                        DateTime mailDue = realMail.TaskDueDate;
                        if (mailDue.Year > 1900 && mailDue.Year < 4000) flag.DueDate = mailDue;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogVerbose("Could not read a flagged message in a thread: " + ex.Message);
                }
                finally
                {
                    if (found != null && System.Runtime.InteropServices.Marshal.IsComObject(found))
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(found);
                    }
                }
            }
        }

        /// <summary>
        /// When the thread has a task or linked item, thread rules replace the heuristic action
        /// with confidence 0.99.
        /// </summary>
        private void ApplyThreadState(SweepSuggestion suggestion, ThreadRead thread)
        {
            if (suggestion == null || thread == null)
            {
                return;
            }

            // The thread's lists are added to the suggestion even when no rule applies below.
            foreach (var flag in thread.Flags)
            {
                suggestion.ThreadFlags.Add(flag);
            }
            foreach (var key in thread.LinkedTaskKeys)
            {
                suggestion.ThreadLinkedTaskKeys.Add(key);
            }
            foreach (var key in thread.LinkedAppointmentKeys)
            {
                suggestion.ThreadLinkedAppointmentKeys.Add(key);
            }

            OutlookTask linkedTask = null;
            // A linked task is preferred; an appointment is looked up only when no task is found.
            foreach (var key in thread.LinkedTaskKeys)
            {
                linkedTask = Planner.Singleton?.FindTaskByKey(key);
                if (linkedTask != null) break;
            }
            OutlookAppointment linkedAppointment = null;
            if (linkedTask == null)
            {
                foreach (var key in thread.LinkedAppointmentKeys)
                {
                    linkedAppointment = Planner.Singleton?.FindAppointmentByKey(key);
                    if (linkedAppointment != null) break;
                }
            }

            // Classification uses the remaining flags and whether any linked item resolved. Keys
            // that no longer resolve do not count.
            var kind = SweepThreadRules.Classify(
                thread.Flags,
                linkedTask != null || linkedAppointment != null);
            suggestion.ThreadKind = kind;
            if (kind == SweepThreadKind.None)
            {
                return;
            }

            if (linkedTask != null)
            {
                suggestion.LinkTaskId = linkedTask.Id;
                suggestion.LinkTaskKey = linkedTask.TaskKey;
                suggestion.LinkTaskTitle = linkedTask.Title;
                // Already linked, so nothing to promote.
                suggestion.LinkNeedsPromotion = false;
            }
            else if (linkedAppointment != null)
            {
                suggestion.LinkAppointmentKey = linkedAppointment.StoreKey;
                suggestion.LinkTaskTitle = linkedAppointment.Title;
                suggestion.LinkNeedsPromotion = false;
            }

            // theirs is true when the sender is not one of the user's identifiers, including when
            // the identity could not be built.
            bool theirs = !IsUserAddress(suggestion.SenderAddress);
            // Thread rules replace the heuristic action outright, and the reason and rule are
            // overwritten below.
            suggestion.SuggestedAction = SweepThreadRules.DefaultAction(kind, suggestion.HasWaitingTask, theirs);
            suggestion.Confidence = 0.99;
            if (kind == SweepThreadKind.Task)
            {
                string title = suggestion.PrincipalFlag?.Subject ?? "a task";
                suggestion.TriggeredRule = "thread-task";
                // BackToMe is an action these rules can return, although the heuristics never
                // choose it.
                suggestion.Reason = suggestion.SuggestedAction == SweepAction.BackToMe
                    ? "A reply on “" + title + "”, which was waiting on it"
                    : "Part of your task “" + title + "”";
            }
            else
            {
                suggestion.TriggeredRule = "linked-thread";
                suggestion.Reason = "Filed under “" + suggestion.LinkTaskTitle + "”";
            }

            // The thread's schedule already lives on the linked item.
            suggestion.SuggestedStartDate = null;
            suggestion.SuggestedDueDate = null;
            suggestion.SuggestedDurationMinutes = 0;
            suggestion.SuggestedPriority = null;
            suggestion.SuggestedIntensity = null;
            suggestion.SuggestedTarget = null;
        }

        /// <summary>
        /// Compares the trimmed address against the identity's set; any case rule comes from that
        /// set.
        /// </summary>
        private bool IsUserAddress(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                return false;
            }
            // A null identity, before the first build or after a failed one, makes every address
            // count as someone else's.
            var identifiers = _userIdentity?.Identifiers;
            return identifiers != null && identifiers.Contains(address.Trim());
        }

        /// <summary>
        /// Folder ids are cached per store for the scan. A store without a folder kind simply
        /// leaves it out.
        /// </summary>
        private HashSet<string> IgnoredFolderIds(string storeId, Microsoft.Office.Interop.Outlook.Store store)
        {
            if (string.IsNullOrEmpty(storeId) || store == null)
            {
                // A missing store gets a fresh empty set that is not cached.
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            HashSet<string> cached;
            if (_ignoredFolderIdsByStore.TryGetValue(storeId, out cached))
            {
                return cached;
            }

            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Deleted, Junk, Drafts, Outbox
            foreach (var kind in new[]
            {
                Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderDeletedItems,
                Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderJunk,
                Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderDrafts,
                Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderOutbox
            })
            {
                Microsoft.Office.Interop.Outlook.MAPIFolder folder = null;
                try
                {
                    folder = store.GetDefaultFolder(kind);
                    string id = folder?.EntryID;
                    if (!string.IsNullOrEmpty(id)) ids.Add(id);
                }
                catch
                {
                    // Some stores have no such folder.
                }
                finally
                {
                    if (folder != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(folder);
                }
            }
            // The set is cached even when empty or partial, so a store lacking these folders is
            // not asked again during the scan.
            _ignoredFolderIdsByStore[storeId] = ids;
            return ids;
        }

        private static string RowText(Microsoft.Office.Interop.Outlook.Row row, string column)
        {
            try
            {
                object value = row[column];
                if (value is string text) return text;
                // Binary values are returned as hex so they compare with hex folder ids.
                if (value is byte[] bytes) return BitConverter.ToString(bytes).Replace("-", string.Empty);
                // Any other value type reads as null.
                return null;
            }
            catch
            {
                return null;
            }
        }

        private static string RowHex(Microsoft.Office.Interop.Outlook.Row row, string column)
        {
            try
            {
                var value = row[column] as byte[];
                return value != null ? BitConverter.ToString(value).Replace("-", string.Empty) : null;
            }
            catch
            {
                return null;
            }
        }

        private static DateTime? RowMoment(Microsoft.Office.Interop.Outlook.Row row, string column)
        {
            try
            {
                if (!(row[column] is DateTime when)) return null;

                // Dates outside this range are placeholders for an empty value.
                return when.Year >= 1900 && when.Year < 2100 ? when : (DateTime?)null;
            }
            catch
            {
                return null;
            }
        }

        private static int RowNumber(Microsoft.Office.Interop.Outlook.Row row, string column)
        {
            try
            {
                object value = row[column];
                // MAPI error codes in a numeric column count as 0.
                if (value is int i) return MyPA.Planning.PropertyReads.IsMapiFailure(i) ? 0 : i;
                // Short values are returned as they are, without the failure check applied to
                // ints.
                if (value is short s) return s;
                return 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Caches the sent folder per store, including a null result, so a failed lookup is not
        /// retried this scan.
        /// </summary>
        private string GetSentFolderEntryId(string storeId, Microsoft.Office.Interop.Outlook.MAPIFolder folderInStore)
        {
            string cached;
            if (_sentFolderEntryIdByStore.TryGetValue(storeId, out cached))
            {
                return cached;
            }

            string result = null;
            Microsoft.Office.Interop.Outlook.Store store = null;
            Microsoft.Office.Interop.Outlook.MAPIFolder sent = null;
            try
            {
                // The store is read again from the given folder and released here, separately from
                // the caller's store object.
                store = folderInStore.Store;
                sent = store?.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderSentMail);
                result = sent?.EntryID;
            }
            catch
            {
                result = null;
            }
            finally
            {
                if (sent != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(sent);
                if (store != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(store);
            }

            _sentFolderEntryIdByStore[storeId] = result;
            return result;
        }

        private static string GetConversationId(Microsoft.Office.Interop.Outlook.MailItem mail)
        {
            // A failure reading the id gives null, so the message is treated as having no
            // conversation.
            try { return mail.ConversationID; } catch { return null; }
        }

        private static void LogSuggestionDetails(SweepSuggestion suggestion)
        {
            if (suggestion == null)
            {
                return;
            }

            try
            {
                var subject = string.IsNullOrWhiteSpace(suggestion.Subject)
                    ? "(No subject)"
                    : suggestion.Subject;
                // A confidence of zero or less is logged as 'n/a'.
                var confidence = suggestion.Confidence > 0
                    ? suggestion.Confidence.ToString("P0")
                    : "n/a";
                var reason = string.IsNullOrWhiteSpace(suggestion.Reason)
                    ? "n/a"
                    : suggestion.Reason;
                var rule = string.IsNullOrWhiteSpace(suggestion.TriggeredRule)
                    ? "n/a"
                    : suggestion.TriggeredRule;

                Logger.LogVerbose(
                    string.Format(
                        "Smart Sweep suggestion: {0} -> {1} (confidence: {2}, reason: {3}, rule: {4})",
                        subject,
                        suggestion.SuggestedAction,
                        confidence,
                        reason,
                        rule));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Joins non-empty parts with commas; empty input gives an empty string.
        /// </summary>
        internal static string BuildReason(params string[] parts)
        {
            var reasons = new System.Text.StringBuilder();
            foreach (var part in parts)
            {
                if (string.IsNullOrWhiteSpace(part))
                {
                    continue;
                }
                if (reasons.Length > 0)
                {
                    reasons.Append(", ");
                }
                reasons.Append(part);
            }
            return reasons.Length > 0 ? reasons.ToString() : string.Empty;
        }

        private sealed class IndicatorToken
        {
            public IndicatorToken(BodyIndicatorType type, string[] words)
            {
                Type = type;
                Words = words ?? Array.Empty<string>();
                // FirstWord is the key in BodyIndicatorLookup. Tokens without words are filtered
                // out before that lookup is built.
                FirstWord = Words.Length > 0 ? Words[0] : string.Empty;
            }

            public BodyIndicatorType Type { get; }
            public string[] Words { get; }
            public string FirstWord { get; }
        }

        private sealed class BodyAnalysis
        {
            /// <summary>
            /// The defaults of false, zero and empty are what an empty body returns.
            /// </summary>
            public string Preview { get; set; } = string.Empty;

            public int WordCount { get; set; }

            public int QuestionCount { get; set; }

            public bool HasBulletIndicators { get; set; }

            public bool ContainsDeleteIndicators { get; set; }

            public bool ContainsUnsubscribeIndicators { get; set; }

            public bool ContainsCircularIndicators { get; set; }

            public bool ContainsRegisteredFooterIndicators { get; set; }

            public bool ContainsOutOfOfficeIndicators { get; set; }

            public bool ContainsEodIndicators { get; set; }

            public bool ContainsFlagIndicators { get; set; }

            public bool ContainsHoldIndicators { get; set; }

            public bool SenderNameAppearsInBody { get; set; }
        }

        /// <summary>
        /// Count must stay last; it sizes the flag array.
        /// </summary>
        private enum BodyIndicatorType
        {
            /// <summary>
            /// Member order fixes each type's index in the array returned by DetectIndicatorFlags.
            /// </summary>
            Delete,
            Unsubscribe,
            Circular,
            RegisteredFooter,
            OutOfOffice,
            Eod,
            Flag,
            Hold,
            Count
        }
    }
}
