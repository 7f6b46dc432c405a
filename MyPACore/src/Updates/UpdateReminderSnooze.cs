/*
 * Decides whether a reminder about an update may be shown again after it was dismissed. Dismissed
 * records the version, the status and a hidden-until time, and MayShow compares later calls
 * against that record. One lock guards both methods.
 */
using System;

namespace MyPA.Updates
{
    public sealed class UpdateReminderSnooze
    {
        private readonly object _gate = new object();
        private readonly Func<DateTime> _now;
        private DateTime _until = DateTime.MinValue;
        private bool _dismissed;
        private Version _version;
        private UpdateInstallationStatus _status;

        public UpdateReminderSnooze(Func<DateTime> now = null)
        {
            _now = now ?? (() => DateTime.Now);
        }

        public void Dismissed(Version version, UpdateInstallationStatus status)
        {
            lock (_gate)
            {
                _dismissed = true;
                _version = version;
                _status = status;
                // A dismissal while Completed hides the reminder for good. Any other status hides
                // it until the start of the next day, so a dismissal in the afternoon shows it
                // again at midnight.
                _until = (status == UpdateInstallationStatus.Completed)
                    ? DateTime.MaxValue
                    : _now().Date.AddDays(1);
            }
        }

        public bool MayShow(Version version, UpdateInstallationStatus status)
        {
            lock (_gate)
            {
                if (!_dismissed) return true;
                if (!Equals(version, _version)) return true;
                // A different version, or a change from the dismissed status to Completed or
                // Failed, shows the reminder at once despite the snooze.
                if (status != _status &&
                    (status == UpdateInstallationStatus.Completed ||
                     status == UpdateInstallationStatus.Failed))
                {
                    return true;
                }
                return _now() >= _until;
            }
        }
    }
}
