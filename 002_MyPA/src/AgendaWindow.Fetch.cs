using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using MyPA.Agenda;
using MyPA.Planning;
using MyPA.Tasks;
using BalloonButton = MyPA.Tasks.BalloonButton;
using CardStats = MyPA.Tasks.CardStats;
using ClientKeyExtractor = MyPA.Tasks.ClientKeyExtractor;
using ClientTimesheet = MyPA.ClientTimesheet;
using ClientTimesheetStore = MyPA.ClientTimesheetStore;
using DeferralMessageBuilder = MyPA.Tasks.DeferralMessageBuilder;
using DeferralMessageContext = MyPA.Tasks.DeferralMessageContext;
using DeferralMessagePreferences = MyPA.Tasks.DeferralMessagePreferences;
using DeferralTaskLine = MyPA.Tasks.DeferralTaskLine;
using DeferChoice = MyPA.Tasks.DeferChoice;
using DnaSectionKind = MyPA.Tasks.DnaSectionKind;
using DnaSectionLimits = MyPA.Tasks.DnaSectionLimits;
using DoDestination = MyPA.Tasks.DoDestination;
using DoNoteBuilder = MyPA.Tasks.DoNoteBuilder;
using DoNoteContext = MyPA.Tasks.DoNoteContext;
using DoTaskLine = MyPA.Tasks.DoTaskLine;
using DueGroupKind = MyPA.Tasks.DueGroupKind;
using EmailComposer = MyPA.Tasks.EmailComposer;
using EmailTransferOutcome = MyPA.Tasks.EmailTransferOutcome;
using EmailTransferResult = MyPA.Tasks.EmailTransferResult;
using ExportChoice = MyPA.Tasks.ExportChoice;
using ExportDestination = MyPA.Tasks.ExportDestination;
using ExportTelephoneChoice = MyPA.Tasks.ExportTelephoneChoice;
using TaskAuthority = MyPA.Tasks.TaskAuthority;
using TaskAuthorityChoice = MyPA.Tasks.TaskAuthorityChoice;
using RelayAction = MyPA.Tasks.RelayAction;
using RelayGroup = MyPA.Tasks.RelayGroup;
using RelayGroupResult = MyPA.Tasks.RelayGroupResult;
using RelayRequest = MyPA.Tasks.RelayRequest;
using RelaySyncGroupScope = MyPA.Tasks.RelaySyncGroupScope;
using RelayTaskContinuity = MyPA.Tasks.RelayTaskContinuity;
using TaskInspector = MyPA.Tasks.TaskInspector;
using TaskOpenResolver = MyPA.Tasks.TaskOpenResolver;
using TaskSubjectRules = MyPA.Tasks.TaskSubjectRules;
using FetchedTaskHolder = MyPA.Tasks.FetchedTaskHolder;
using FileScanState = MyPA.Tasks.FileScanState;
using HolderFolderOwner = MyPA.Tasks.HolderFolderOwner;
using HolderFolderRecord = MyPA.Tasks.HolderFolderRecord;
using HolderFolderStore = MyPA.Tasks.HolderFolderStore;
using RelayGroupSignature = MyPA.Tasks.RelayGroupSignature;
using PlanDayCarrier = MyPA.Tasks.PlanDayCarrier;
using RelayTaskMessageBuilder = MyPA.Tasks.RelayTaskMessageBuilder;
using RelayTaskMessageContext = MyPA.Tasks.RelayTaskMessageContext;
using RelayTaskMessagePreferences = MyPA.Tasks.RelayTaskMessagePreferences;
using RelayTaskTimeSource = MyPA.Tasks.RelayTaskTimeSource;
using RedirectDestination = MyPA.Tasks.RedirectDestination;
using TaskSetOperationPolicy = MyPA.Tasks.TaskSetOperationPolicy;
using TaskSetRefreshSolution = MyPA.Tasks.TaskSetRefreshSolution;
using TaskSetVerification = MyPA.Tasks.TaskSetVerification;
using TaskOrderCascade = MyPA.Tasks.TaskOrderCascade;
using TaskOrderCheck = MyPA.Tasks.TaskOrderCheck;
using BoardClientVerification = MyPA.Tasks.BoardClientVerification;
using BoardStepOffRequest = MyPA.Tasks.BoardStepOffRequest;
using BoardStepOffItem = MyPA.Tasks.BoardStepOffItem;
using BoardStepOffLine = MyPA.Tasks.BoardStepOffLine;
using BoardStepOffNoteBuilder = MyPA.Tasks.BoardStepOffNoteBuilder;
using BoardStepOffNoteRules = MyPA.Tasks.BoardStepOffNoteRules;
using BoardStepOffResult = MyPA.Tasks.BoardStepOffResult;
using BoardStepOffRules = MyPA.Tasks.BoardStepOffRules;
using BoardStepOffSubject = MyPA.Tasks.BoardStepOffSubject;
using HolderSelection = MyPA.Tasks.HolderSelection;
using WorkLogPromptResult = MyPA.Tasks.WorkLogPromptResult;
using WorkLogPrompt = MyPA.Tasks.WorkLogPrompt;
using WorkLogRecorder = MyPA.Tasks.WorkLogRecorder;
using WorkLogTransferEntry = MyPA.Tasks.WorkLogTransferEntry;
using WorkLogTransferResult = MyPA.Tasks.WorkLogTransferResult;
using WorkLogTransferStore = MyPA.Tasks.WorkLogTransferStore;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ListBox = System.Windows.Controls.ListBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfControl = System.Windows.Controls.Control;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;

namespace MyPA
{
    public partial class AgendaWindow
    { 
        #region Category options

        /// <summary>
        /// Builds category options (name and brush) for an account, each
        /// name added only once.
        /// </summary>
        private sealed class CategoryOptionBuilder
        {
            public string effectiveAccount;

            public AgendaWindow window;

            public IReadOnlyDictionary<string, Brush> categoryBrushes;

            public SolidColorBrush noneBrush;

            public HashSet<string> added;

            public Func<(string, Brush), bool> addOptionFilter;

            /// <summary>
            /// A blank account or a missing or null category list gives no options, not an
            /// exception. Categories with blank names are dropped, and the rest are trimmed.
            /// </summary>
            internal IEnumerable<(string, Brush)> AccountOptions()
            {
                if (string.IsNullOrWhiteSpace(effectiveAccount))
                {
                    return Enumerable.Empty<(string, Brush)>();
                }

                if (!window._cachedAccountCategories.TryGetValue(effectiveAccount, out IReadOnlyList<OutlookCategoryInfo> value) || value == null)
                {
                    return Enumerable.Empty<(string, Brush)>();
                }

                return from category in value
                       where category != null && !string.IsNullOrWhiteSpace(category.Name)
                       select (category.Name.Trim(), ResolveCategoryBrush(category.Color));
            }

            /// <summary>
            /// key must not be null. A name not found in categoryBrushes gets noneBrush.
            /// </summary>
            internal (string, Brush) OptionFor(string key)
            {
                string key2 = key.Trim();
                return (key2, categoryBrushes.TryGetValue(key2, out Brush value) ? value : noneBrush);
            }

            /// <summary>
            /// Returns false for a name already added, so the first brush seen for a name is kept.
            /// Whether names differing only in case count as the same depends on how added was
            /// built.
            /// </summary>
            internal bool TryAddOption((string, Brush) option)
            {
                return added.Add(option.Item1);
            }
        }
        #endregion
    }
}
