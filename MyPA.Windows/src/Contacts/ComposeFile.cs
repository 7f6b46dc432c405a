/*
 * Holds one attachment chosen for an outgoing message: its name, path, size and, when it came from
 * an email, that email's address. The values are fixed at construction, and the size text, icon
 * and tooltip are recomputed from them on each read.
 */
using System;
using System.IO;

namespace MyPA.Contacts
{
    /// <summary>
    /// One file attached to an outgoing message, with its size, icon and
    /// tooltip for display.
    /// </summary>
    internal sealed class ComposeFile
    {
        public ComposeFile(string name, string path, long size, string fromEmail = null)
        {
            Name = name;
            Path = path;
            Size = size;
            FromEmail = fromEmail;
        }

        public string Name { get; }
        public string Path { get; }
        public long Size { get; }
        public string FromEmail { get; }

        public string SizeText
        {
            // The size text comes from a MessageAttachment built from this name and size, so it
            // uses that type's SizeText formatting.
            get { return new Mail.Reader.MessageAttachment(1, Name, Size).SizeText; }
        }

        public System.Windows.Media.ImageSource Icon
        {
            get { return Mail.FileIcons.For(Name); }
        }

        public string Tooltip
        {
            get
            {
                // Files taken from an email show the name and the source address on two lines.
                // Other files show the path, or the name when there is no path.
                if (FromEmail != null)
                    return Name + Environment.NewLine + "From an email: " + FromEmail;
                return Path ?? Name;
            }
        }
    }
}
