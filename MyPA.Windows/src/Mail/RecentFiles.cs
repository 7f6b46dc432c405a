using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace MyPA.Mail
{
	// The documents the owner has been working on, so that asking for a file offers the ones they had
	// open lately rather than every match.
	//
	// Three kinds of source are read. Windows keeps a shortcut in its Recent folder for what has been
	// opened, and the shortcut's time says when. Word, Excel and PowerPoint each keep their own list
	// under HKCU, where an entry usually records its own time. Folders catch files neither list knows
	// about, such as a download that has never been opened, ordered by when each was last written.
	//
	// Every source is best-effort. A list that cannot be read this time simply contributes nothing.
	public static class RecentFiles
	{
		/// <summary>
		/// Only the newest forty shortcuts are resolved, since each one costs a call into Windows
		/// Script Host; older ones are left to the other sources.
		/// </summary>
		private const int ShortcutsRead = 40;

		// Most recent first. Duplicates, which there will be plenty of, are collapsed to their
		// most recent occurrence comparing paths without regard for case.
		public static IReadOnlyList<string> Read(int max)
		{
			return Collect(max, Wanted, FromWindows(), FromOffice(), FromOwnFolders());
		}

		// Pictures only, from Windows' recent list, the picture folders and the owner's own folders,
		// most recent first.
		public static IReadOnlyList<string> Pictures(int max)
		{
			return Collect(max, path => Wanted(path) && MailInlinePicture.TypeOf(path) != null,
				FromWindows(), FromPictureFolders(), FromOwnFolders());
		}

		/// <summary>
		/// Sources are read in the order given, but that order never decides anything: a path met
		/// twice keeps its latest time whichever source gave it. An empty source, or a max of zero,
		/// gives an empty list.
		/// </summary>
		private static IReadOnlyList<string> Collect(int max, Func<string, bool> wanted, params IEnumerable<(string Path, DateTime Time)>[] sources)
		{
			var best = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

			foreach (var source in sources)
				foreach (var (path, time) in source)
				{
					if (string.IsNullOrEmpty(path) || !wanted(path))
						continue;

					// A strictly later time wins, so on a tie the first source's time stays, which
					// ends up being the same value anyway.
					if (!best.TryGetValue(path, out var existing) || time > existing)
						best[path] = time;
				}

			// Ties in time keep no particular order between them.
			return best.OrderByDescending(p => p.Value).Select(p => p.Key).Take(max).ToList();
		}

		// The folders a picture asked for by name most plausibly means.
		private static IEnumerable<(string Path, DateTime Time)> FromPictureFolders()
		{
			var list = new List<(string, DateTime)>();

			// A month rather than the fortnight the other folders use.
			var since = DateTime.Now.AddDays(-30);
			var pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

			if (string.IsNullOrEmpty(pictures))
				return list;

			foreach (var folder in new[]
			{
				Path.Combine(pictures, "Screenshots"),
				pictures,
				Path.Combine(pictures, "Camera Roll"),
			})
			{
				try
				{
					if (!Directory.Exists(folder))
						continue;

					// At most twenty files from each folder, newest written first, so a folder
					// full of old photos costs a bounded amount.
					foreach (var file in new DirectoryInfo(folder).EnumerateFiles().Where(f => f.LastWriteTime >= since).OrderByDescending(f => f.LastWriteTime).Take(20))
						list.Add((file.FullName, file.LastWriteTime));
				}
				catch (Exception e)
				{
					Logger.LogVerbose("Could not look in " + folder + " for recent pictures: " + e.Message);
				}
			}

			return list;
		}

		private static IEnumerable<(string Path, DateTime Time)> FromWindows()
		{
			var list = new List<(string, DateTime)>();
			// Held outside the try so that the finally below can release the COM object even when
			// reading the shortcuts throws.
			dynamic shell = null;

			try
			{
				var folder = Environment.GetFolderPath(Environment.SpecialFolder.Recent);

				if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
					return list;

				// The shortcut's own write time stands for when the target was opened, which is
				// why the target's times are never consulted.
				var shortcuts = new DirectoryInfo(folder).GetFiles("*.lnk").OrderByDescending(f => f.LastWriteTimeUtc).Take(ShortcutsRead).ToList();

				if (shortcuts.Count == 0)
					return list;

				var type = Type.GetTypeFromProgID("WScript.Shell");

				if (type == null)
					return list;

				shell = Activator.CreateInstance(type);

				foreach (var shortcut in shortcuts)
				{
					dynamic link = null;

					try
					{
						link = shell.CreateShortcut(shortcut.FullName);

						string target = link.TargetPath;

						// A target that has since been deleted or moved is dropped here rather
						// than offered and then failing to open.
						if (!string.IsNullOrEmpty(target) && File.Exists(target))
							list.Add((target, shortcut.LastWriteTime));
					}
					catch (Exception e)
					{
						Logger.LogVerbose("Could not read the recent file " + shortcut.Name + ": " + e.Message);
					}
					finally
					{
						// Each shortcut object is released straight away, so forty of them are
						// never all held until garbage collection.
						if (link != null && Marshal.IsComObject(link) == true)
							Marshal.ReleaseComObject(link);
					}
				}
			}
			catch (Exception e)
			{
				Logger.LogVerbose("Could not read Windows' recent files: " + e.Message);
			}
			finally
			{
				if (shell != null && Marshal.IsComObject(shell) == true)
					Marshal.ReleaseComObject(shell);
			}

			return list;
		}

		// Word, Excel and PowerPoint, in that order. An application that is not installed simply has
		// no key, so nothing needs checking first.
		private static IEnumerable<(string Path, DateTime Time)> FromOffice()
		{
			var list = new List<(string, DateTime)>();

			foreach (var app in new[] { "Word", "Excel", "PowerPoint" })
			{
				try
				{
					// Only the version 16.0 key is read, so lists kept under any other version
					// number contribute nothing.
					using var mru = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\16.0\" + app + @"\User MRU");

					if (mru == null)
						continue;

					// Each subkey below User MRU is one signed-in account, and each has its own
					// File MRU.
					foreach (var user in mru.GetSubKeyNames())
					{
						using var files = mru.OpenSubKey(user + @"\File MRU");

						if (files == null)
							continue;

						foreach (var name in files.GetValueNames())
						{
							// "Item 1" is the order a new entry goes in, and is no use here: what we want
							// is what the file is called.
							if (!(files.GetValue(name) is string value))
								continue;

							// The path follows the first star; whatever comes before it carries
							// the flags and the time that OfficeTime reads.
							int star = value.IndexOf('*');

							if (star < 0)
								continue;

							var path = value.Substring(star + 1);

							if (File.Exists(path))
								list.Add((path, OfficeTime(value) ?? File.GetLastWriteTime(path)));
						}
					}
				}
				catch (Exception e)
				{
					Logger.LogVerbose("Could not read " + app + "'s recent documents: " + e.Message);
				}
			}

			return list;
		}

		// An entry records its own time: T followed by sixteen hex digits of a Windows FILETIME
		// (ticks of 100ns from 1601 UTC).
		private static DateTime? OfficeTime(string value)
		{
			var match = Regex.Match(value, @"\[T([0-9A-Fa-f]{16})\]");

			if (!match.Success)
				return null;

			try
			{
				// FromFileTime turns the UTC count into local time, matching the local times the
				// other sources give. A negative value or one past the DateTime range throws, and
				// that is caught below.
				return DateTime.FromFileTime(long.Parse(match.Groups[1].Value, NumberStyles.HexNumber));
			}
			catch (ArgumentOutOfRangeException)
			{
				// A value that does not decode to a date.
				return null;
			}
		}

		// Where a file is likely to have come from if the owner did not open it: the desktop, the
		// documents and the downloads, over the last fortnight. This puts a file somebody received
		// but never opened above the older ones.
		private static IEnumerable<(string Path, DateTime Time)> FromOwnFolders()
		{
			var list = new List<(string, DateTime)>();
			var since = DateTime.Now.AddDays(-14);

			var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

			foreach (var folder in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), downloads })
			{
				try
				{
					if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
						continue;

					// Twenty files per folder at most, the newest first, and only those written
					// within the fortnight.
					var recent = new DirectoryInfo(folder).EnumerateFiles().Where(f => f.LastWriteTime >= since).OrderByDescending(f => f.LastWriteTime).Take(20);

					foreach (var file in recent)
						list.Add((file.FullName, file.LastWriteTime));
				}
				catch (Exception e)
				{
					Logger.LogVerbose("Could not look in " + folder + " for recent files: " + e.Message);
				}
			}

			return list;
		}

		private static bool Wanted(string path)
		{
			var name = Path.GetFileName(path);

			// A name starting with ~$ is Office's lock file for an open document; a name starting
			// with a dot is a hidden or settings file.
			if (string.IsNullOrEmpty(name) || name.StartsWith("~$", StringComparison.Ordinal) || name.StartsWith(".", StringComparison.Ordinal))
				return false;

			var extension = Path.GetExtension(name).ToLowerInvariant();

			// Shortcuts, settings, temporary files, unfinished downloads and programs are never what
			// somebody means by a document.
			return extension != ".lnk" && extension != ".ini" && extension != ".tmp"
				&& extension != ".crdownload" && extension != ".partial"
				&& extension != ".url" && extension != ".exe" && extension != ".msi"
				&& extension != ".dll";
		}
	}
}
