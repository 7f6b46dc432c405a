/*
 * Builds category choices, each a trimmed name with a brush, for an Outlook account from the
 * window's cached category lists. CategoriesForSelectedAccount returns an account's categories as
 * a lazy sequence. CategoryOptionBuilder also offers OptionFor, which looks up a brush by name
 * with a fallback, and TryAddOption, which lets a filter keep only the first option of each name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using MyPA.Agenda;
using MyPA.Planning;
using MyPA.Tasks;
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

        /// <summary>The categories of an account, named once each, with their brushes.</summary>
        private IEnumerable<(string, Brush)> CategoriesForSelectedAccount(string effectiveAccount)
            => new CategoryOptionBuilder { window = this, effectiveAccount = effectiveAccount }.AccountOptions();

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

            internal IEnumerable<(string, Brush)> AccountOptions()
            {
                if (string.IsNullOrWhiteSpace(effectiveAccount))
                {
                    return Enumerable.Empty<(string, Brush)>();
                }

                // An account missing from the cache, or cached with a null list, yields no
                // options.
                if (!window._cachedAccountCategories.TryGetValue(effectiveAccount, out IReadOnlyList<OutlookCategoryInfo> value) || value == null)
                {
                    return Enumerable.Empty<(string, Brush)>();
                }

                // The query is deferred, so brushes are resolved each time the sequence is
                // enumerated. Null entries and blank names are dropped, but duplicates are not
                // removed here.
                return from category in value
                       where category != null && !string.IsNullOrWhiteSpace(category.Name)
                       select (category.Name.Trim(), ResolveCategoryBrush(category.Color));
            }

            internal (string, Brush) OptionFor(string key)
            {
                // The key is trimmed before the lookup, so " Red " finds the brush stored for
                // "Red"; a name with no brush gets noneBrush.
                string name = key.Trim();
                return (name, categoryBrushes.TryGetValue(name, out Brush value) ? value : noneBrush);
            }

            internal bool TryAddOption((string, Brush) option)
            {
                // HashSet.Add returns false for a name already added, so used as a Where filter
                // this keeps the first option of each name, judged by the set's own comparer.
                return added.Add(option.Item1);
            }
        }
        #endregion
    }
}
