using System;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Office.Interop.Outlook;

namespace MyPA.Mail
{
    /// <summary>Small rules about compose actions.</summary>
    public static class MailComposeKinds
    {
        /// <summary>
        /// Accept, tentative and decline are the only kinds counted as responses.
        /// </summary>
        public static bool IsMeetingResponse(MailComposeKind kind) =>
            kind == MailComposeKind.AcceptMeeting || kind == MailComposeKind.TentativeMeeting || kind == MailComposeKind.DeclineMeeting;
    }

    /// <summary>
    /// A picture that travels with a message as <b>part of it</b>, so somebody reading it far away can see it.
    ///
    /// <para>A link to a picture cannot be carried in a message at all: a file on somebody's own computer is unreachable to
    /// everybody else, and an address on the web may be gone by the time the message is read.</para>
    ///
    /// <para>An image copied out of a web page can be listed as the <i>file</i> the image came from; naming it after that one
    /// could give the picture the wrong name. So the picture is given a name derived from what it actually is.</para>
    /// </summary>
    public sealed class MailInlinePicture
    {
        private MailInlinePicture(string contentId, string fileName, string mimeType, byte[] bytes)
        {
            ContentId = contentId;
            FileName = fileName;
            MimeType = mimeType;
            Bytes = bytes;
        }

        /// <summary>The content id the body refers to the picture by.</summary>
        public string ContentId { get; }

        /// <summary>The file, as the attachment and as the name of the data that goes with it.</summary>
        public string FileName { get; }

        /// <summary>The type it is carried as — <c>image/png</c>, <c>image/jpeg</c>, …</summary>
        public string MimeType { get; }

        public byte[] Bytes { get; }

        /// <summary>The picture for the type it was found to be — see <see cref="MailPastedPictures.TypeOfBytes(byte[])"/>, which knows them.</summary>
        public static MailInlinePicture For(string type, byte[] bytes)
        {
            // A null type falls back to png; "jpg" is treated as "jpeg" so both names give the
            // same MIME type.
            string kind = (type ?? "png").ToLowerInvariant();
            if (kind == "jpg")
            {
                kind = "jpeg";
            }

            string tag;
            using (SHA1 sha1 = SHA1.Create())
            {
                // The first 16 hex digits of the SHA-1 hash, so the same bytes always get the same
                // content id and file name.
                tag = BitConverter.ToString(sha1.ComputeHash(bytes ?? Array.Empty<byte>())).Replace("-", string.Empty).Substring(0, 16).ToLowerInvariant();
            }

            // The MIME type uses "jpeg" while the file name uses the shorter ".jpg".
            string extension = kind == "jpeg" ? "jpg" : kind;
            // The file name uses the first 8 of those 16 digits, for example
            // "picture-1a2b3c4d.jpg", while the content id carries all 16.
            return new MailInlinePicture("mypa-" + tag + "@mypa", "picture-" + tag.Substring(0, 8) + "." + extension, "image/" + kind, bytes ?? Array.Empty<byte>());
        }

        /// <summary>The same picture as a <c>data:</c> address — what the body carries its picture as while it is being written.</summary>
        public string DataUrl => "data:" + MimeType + ";base64," + Convert.ToBase64String(Bytes);

        /// <summary>The type a picture is called by, from its name — <c>null</c> for anything that is not one.</summary>
        public static string TypeOf(string fileName)
        {
            // The extension is compared without regard to case, so ".PNG" and ".png" both count.
            switch (Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant())
            {
                case ".png": return "png";
                case ".jpg":
                case ".jpeg": return "jpeg";
                case ".gif": return "gif";
                case ".bmp": return "bmp";
                case ".webp": return "webp";
                default: return null;
            }
        }
    }
}
