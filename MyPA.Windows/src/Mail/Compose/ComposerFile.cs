using System.IO;
using MyPA.Mail.Reader;

namespace MyPA.Mail.Compose
{
	/// <summary>A file attached in the composer.</summary>
	internal sealed class ComposerFile
	{
		public ComposerFile(string name, long size, string path)
		{
			Name = name;
			Size = size;
			Path = path;
		}

		public string Name { get; }
		public long Size { get; }
		public string Path { get; }

		/// <summary>The size as the chips show it - the same wording as a received file's own chip</summary>
		public string SizeText => new MessageAttachment(1, Name, Size).SizeText;
	}
}
