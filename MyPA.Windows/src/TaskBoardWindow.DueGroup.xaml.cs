/*
 * Adds a private four-value enum, ordered Today through Later, to the partial TaskBoardWindow
 * class.
 */
using System.Windows;
using System.Windows.Controls;

namespace MyPA
{
    public partial class TaskBoardWindow : Window
    {
        private enum TaskDueGroup
        {
            Today,
            Tomorrow,
            ThisWeek,
            Later
        }
    }
}
