/*
 * Defines the data passed into and out of committing scheduling blocks to the calendar: the
 * planned block, a block already there, a trim, an update pairing, and the tally of what a run
 * did. A planned block's ContentHash comes from BlockContent.Hash over its times and visible
 * fields, and can be compared with an ExistingBlock's stored ContentHash. BlockId stays outside
 * that hash. BlockCommitOutcome counts each kind of result and renders the counts as one summary
 * line.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MyPA.Planning
{
    /// <summary>
    /// A scheduling block as the committer means to write it.
    /// </summary>
    public sealed class PlannedBlock
    {
        public string BlockId { get; set; }

        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public string Subject { get; set; }

        public string Categories { get; set; }

        public string Body { get; set; }

        public int BusyStatus { get; set; }

        public int Importance { get; set; }

        public int Sensitivity { get; set; }

        public int ReminderMinutes { get; set; }

        public string PinnedEntryId { get; set; }

        public OutlookAppointment Record { get; set; }

        /// <summary>The block's content reduced to a short hash. BlockId is deliberately
        /// NOT in it: identity is what matches a block to its own previous self.</summary>
        public string ContentHash => BlockContent.Hash(this);
    }

    internal static class BlockContent
    {
        public static string Hash(PlannedBlock block)
        {
            // A null block yields a null hash, not the hash of empty fields.
            if (block == null)
            {
                return null;
            }

            // Null strings become empty, so a null and an empty subject hash alike. Numbers use
            // the invariant culture so the hash does not depend on the machine's settings. The
            // control-character separator keeps subject "ab" with categories "c" apart from "a"
            // with "bc", unless a field itself holds that character.
            string summary = string.Join("\u001F", new[]
            {
                HomeTime.HomeRoundTrip(block.Start),
                HomeTime.HomeRoundTrip(block.End),
                block.Subject ?? string.Empty,
                block.Categories ?? string.Empty,
                block.Body ?? string.Empty,
                block.BusyStatus.ToString(CultureInfo.InvariantCulture),
                block.Importance.ToString(CultureInfo.InvariantCulture),
                block.Sensitivity.ToString(CultureInfo.InvariantCulture),
                block.ReminderMinutes.ToString(CultureInfo.InvariantCulture)
            });

            using (var sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(summary));
                var sb = new StringBuilder(24);
                // Only the first 12 of the 32 digest bytes are kept, each as two lowercase hex
                // digits, giving 24 characters. For example, a byte of 10 becomes "0a".
                for (int i = 0; i < 12; i++)
                {
                    sb.Append(digest[i].ToString("x2", CultureInfo.InvariantCulture));
                }
                return sb.ToString();
            }
        }

    }

    public sealed class BlockCommitOutcome
    {
        public int Created { get; set; }

        public int Updated { get; set; }

        public int Deleted { get; set; }

        public int Unexpected { get; set; }

        public int Failed { get; set; }

        public int Adopted { get; set; }

        public int Repaired { get; set; }

        public int WriteCount
        {
            // Adopted, Repaired, Unexpected and Failed are not part of this sum.
            get { return Created + Updated + Deleted; }
        }

        public bool ReadOnly { get; set; }

        /// <summary>True when nothing was unexpected, nothing failed, nothing was adopted and
        /// nothing repaired.</summary>
        public bool PictureHolds
        {
            get { return Unexpected == 0 && Failed == 0 && Adopted == 0 && Repaired == 0; }
        }

        public override string ToString()
        {
            // The three core counts always appear, even when zero; the other parts are appended
            // only when nonzero. Example: 2 created, 1 deleted, 1 failed gives "2 created, 0
            // updated, 1 deleted, 1 failed".
            string result = string.Format("{0} created, {1} updated, {2} deleted", Created, Updated, Deleted);
            if (Adopted > 0)
            {
                result += string.Format(", {0} found already there", Adopted);
            }
            if (Repaired > 0)
            {
                // Repaired of 1 gives "1 surplus copy removed", and 3 gives "3 surplus copies
                // removed".
                result += string.Format(", {0} surplus cop{1} removed", Repaired, Repaired == 1 ? "y" : "ies");
            }
            if (Unexpected > 0)
            {
                result += string.Format(", {0} missing and remade", Unexpected);
            }
            if (Failed > 0)
            {
                result += string.Format(", {0} failed", Failed);
            }
            return result;
        }
    }

    /// <summary>One of our blocks already in the calendar.</summary>
    public sealed class ExistingBlock
    {
        public string EntryId { get; set; }

        public string BlockId { get; set; }

        public string ContentHash { get; set; }

        public DateTime Start { get; set; }
    }

    /// <summary>A new end for an existing block.</summary>
    public sealed class BlockTrim
    {
        public string EntryId { get; set; }

        public DateTime End { get; set; }
    }

    /// <summary>An existing block paired with what it is to become.</summary>
    public sealed class BlockUpdate
    {
        /// <summary>
        /// Both references are stored as given, with no null check.
        /// </summary>
        public BlockUpdate(ExistingBlock existing, PlannedBlock block)
        {
            Existing = existing;
            Block = block;
        }

        public ExistingBlock Existing { get; }

        public PlannedBlock Block { get; }
    }
}
