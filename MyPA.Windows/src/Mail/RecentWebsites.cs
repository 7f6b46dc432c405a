using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace MyPA.Mail
{
	// A page the owner has been reading, for the browse and share pickers.
	//
	// The histories of Microsoft Edge, Google Chrome and Firefox are read. The browser keeps its
	// history file open while it runs, so the file (and for Firefox its write-ahead log) is copied to
	// the temporary folder and the copy is read with the SQLite engine that ships with Windows. The
	// copy is deleted again afterwards.
	//
	// Every browser is best-effort: a history that cannot be copied or read this time contributes
	// nothing.
	public sealed class RecentWebsite
	{
		public RecentWebsite(string url, string title, DateTime visited)
		{
			Url = url;
			Title = title;
			Visited = visited;
		}

		// The page as it was addressed, so picking it opens the same thing.
		public string Url { get; }

		// What the browser named the page.
		public string Title { get; }

		public DateTime Visited { get; }

		// What the line underneath the page's title says: the site, without a leading www.
		public string Site
		{
			get
			{
				// An address that is not absolute is shown as it stands rather than left blank.
				if (!Uri.TryCreate(Url, UriKind.Absolute, out var uri))
					return Url;

				return uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.Host.Substring(4) : uri.Host;
			}
		}
	}

	public static class RecentWebsites
	{
		public static IReadOnlyList<RecentWebsite> Read(int max)
		{
			// Every visit recorded in every browser's history, most recent first; many visits to
			// the one page then collapse to its most recent.
			var visits = new List<RecentWebsite>();

			foreach (var (path, firefox) in Histories())
			{
				try
				{
					visits.AddRange(ReadHistory(path, firefox));
				}
				catch (Exception e)
				{
					Logger.LogVerbose("Could not read the browser history " + path + ": " + e.Message);
				}
			}

			var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			// Each page has to pass both keys, and both are added on its way through, so a page
			// that fails the first key never adds its second one. The newest visit always comes
			// first, so it is the one kept.
			return visits.OrderByDescending(p => p.Visited)
				// A page with or without a fragment or a trailing slash is one page, and so is
				// the same title on the same site.
				.Where(p => seen.Add(Key(p.Url)) && seen.Add(p.Site + "|" + p.Title))
				.Take(max).ToList();
		}

		private static string Key(string url)
		{
			int at = url.IndexOf('#');

			if (at >= 0)
				url = url.Substring(0, at);

			return url.TrimEnd('/');
		}

		// The profiles worth looking in: Chromium keeps one History file per profile, Firefox one
		// places.sqlite per profile. A history nothing has written to in the last month is not read.
		private static IEnumerable<(string Path, bool Firefox)> Histories()
		{
			var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			var since = DateTime.Now.AddDays(-30);
			var list = new List<(string, bool)>();

			foreach (var browser in new[]
			{
				Path.Combine(local, "Microsoft", "Edge", "User Data"),
				Path.Combine(local, "Google", "Chrome", "User Data"),
			})
			{
				try
				{
					if (!Directory.Exists(browser))
						continue;

					foreach (var profile in Directory.EnumerateDirectories(browser))
					{
						var name = Path.GetFileName(profile);

						// Only Default and numbered profile folders hold a user's history; the
						// others beside them, such as System Profile, are skipped.
						if (name != "Default" && !name.StartsWith("Profile ", StringComparison.Ordinal))
							continue;

						var path = Path.Combine(profile, "History");

						if (File.Exists(path) && File.GetLastWriteTime(path) >= since)
							list.Add((path, false));
					}
				}
				catch (Exception e)
				{
					Logger.LogVerbose("Could not look for browser profiles in " + browser + ": " + e.Message);
				}
			}

			try
			{
				var root = Path.Combine(roaming, "Mozilla", "Firefox", "Profiles");

				if (Directory.Exists(root))
					foreach (var profile in Directory.EnumerateDirectories(root))
					{
						var path = Path.Combine(profile, "places.sqlite");

						if (File.Exists(path) && LastWritten(path) >= since)
							list.Add((path, true));
					}
			}
			catch (Exception e)
			{
				Logger.LogVerbose("Could not look for Firefox profiles: " + e.Message);
			}

			return list;
		}

		// When the database was last written, counting its write-ahead log: while the browser runs,
		// new visits go to the log first.
		private static DateTime LastWritten(string path)
		{
			var time = File.GetLastWriteTimeUtc(path);
			var log = path + "-wal";

			if (File.Exists(log))
				time = new[] { time, File.GetLastWriteTimeUtc(log) }.Max();

			return time.ToLocalTime();
		}

		private static readonly object Gate = new object();

		// Each history's pages as last read, with the time the history had been written then, so a
		// history that has not changed is not copied and read again.
		private static readonly Dictionary<string, (DateTime Version, IReadOnlyList<RecentWebsite> Sites)> Copies = new Dictionary<string, (DateTime, IReadOnlyList<RecentWebsite>)>(StringComparer.OrdinalIgnoreCase);

		private static IReadOnlyList<RecentWebsite> ReadHistory(string path, bool firefox)
		{
			var stamp = LastWritten(path);

			lock (Gate)
			{
				// The cache check and the later store are separate locks, so two callers may both
				// copy the same history at once; the later store simply overwrites the earlier.
				if (Copies.TryGetValue(path, out var copied) && copied.Version == stamp)
					return copied.Sites;
			}

			// A fresh name on every read means two reads can never collide over the same copy, and
			// CreateNew in Copy depends on that.
			var file = Path.Combine(Path.GetTempPath(), "MyPA-history-" + Guid.NewGuid().ToString("N") + ".sqlite");

			try
			{
				Copy(path, file);

				// The log is copied under the name SQLite looks for beside the copy, so visits not
				// yet written back into the main file are still read.
				if (firefox && File.Exists(path + "-wal"))
					Copy(path + "-wal", file + "-wal");

				// Microsoft Edge and Google Chrome share one layout, counting microseconds from 1601;
				// Firefox has its own, counting microseconds from 1970.
				var sites = firefox
					? Query(file, "SELECT url, title, last_visit_date FROM moz_places WHERE last_visit_date IS NOT NULL AND hidden = 0 ORDER BY last_visit_date DESC LIMIT " + VisitsRead,
						micro => DateTimeOffset.FromUnixTimeMilliseconds(micro / 1000).LocalDateTime)
					: Query(file, "SELECT url, title, last_visit_time FROM urls WHERE hidden = 0 ORDER BY last_visit_time DESC LIMIT " + VisitsRead,
						micro => DateTime.FromFileTimeUtc(micro * 10).ToLocalTime());

				lock (Gate)
					Copies[path] = (stamp, sites);

				return sites;
			}
			finally
			{
				// Opening the copy may leave a shared-memory file or a journal beside it, and
				// those are removed along with the copy. A file still locked is left behind
				// without complaint.
				foreach (var left in new[] { file, file + "-wal", file + "-shm", file + "-journal" })
					try
					{
						if (File.Exists(left))
							File.Delete(left);
					}
					catch
					{
					}
			}
		}

		private static void Copy(string from, string to)
		{
			// Sharing read, write and delete lets the copy be taken while the browser keeps the
			// file open and goes on writing to it.
			using (var reading = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
			using (var writing = new FileStream(to, FileMode.CreateNew, FileAccess.Write))
				reading.CopyTo(writing);
		}

		[DllImport("winsqlite3.dll", EntryPoint = "sqlite3_open16", CharSet = CharSet.Unicode)]
		private static extern int sqlite3_open16(string filename, out IntPtr db);

		[DllImport("winsqlite3.dll", EntryPoint = "sqlite3_close")]
		private static extern int sqlite3_close(IntPtr db);

		[DllImport("winsqlite3.dll", EntryPoint = "sqlite3_prepare16_v2", CharSet = CharSet.Unicode)]
		private static extern int sqlite3_prepare16_v2(IntPtr db, string sql, int bytes, out IntPtr statement, IntPtr tail);

		[DllImport("winsqlite3.dll", EntryPoint = "sqlite3_step")]
		private static extern int sqlite3_step(IntPtr statement);

		[DllImport("winsqlite3.dll", EntryPoint = "sqlite3_finalize")]
		private static extern int sqlite3_finalize(IntPtr statement);

		[DllImport("winsqlite3.dll", EntryPoint = "sqlite3_column_text16")]
		private static extern IntPtr sqlite3_column_text16(IntPtr statement, int column);

		[DllImport("winsqlite3.dll", EntryPoint = "sqlite3_column_int64")]
		private static extern long sqlite3_column_int64(IntPtr statement, int column);

		// The most recent visits each history is asked for.
		private const int VisitsRead = 300;

		private const int Row = 100; // SQLITE_ROW

		private static IReadOnlyList<RecentWebsite> Query(string file, string sql, Func<long, DateTime> when)
		{
			var list = new List<RecentWebsite>();

			const int SQLITE_OK = 0;

			if (sqlite3_open16(file, out var database) != SQLITE_OK)
			{
				// SQLite can hand back a handle even when opening fails, and that handle still has
				// to be closed.
				if (database != IntPtr.Zero)
					sqlite3_close(database);

				return list;
			}

			try
			{
				if (sqlite3_prepare16_v2(database, sql, -1, out var statement, IntPtr.Zero) != SQLITE_OK)
					return list;

				try
				{
					while (sqlite3_step(statement) == Row)
					{
						var url = Text(statement, 0);
						var title = Text(statement, 1);

						if (!Wanted(url, title))
							continue;

						DateTime visited;
						// A time past the DateTime range skips only that row, not the whole
						// history.
						try { visited = when(sqlite3_column_int64(statement, 2)); }
						catch (ArgumentOutOfRangeException) { continue; }

						list.Add(new RecentWebsite(url, title.Trim(), visited));
					}
				}
				finally
				{
					sqlite3_finalize(statement);
				}
			}
			finally
			{
				sqlite3_close(database);
			}

			return list;
		}

		// The pages somebody is likely to mean when they ask for a site: ordinary web pages with a
		// title, and neither sign-in pages nor a search engine's results.
		private static bool Wanted(string url, string title)
		{
			// An address with no title is usually a page passed through mid-redirect, whose real
			// destination has a row of its own.
			if (string.IsNullOrWhiteSpace(title) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
				return false;

			if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
				return false;

			if (uri.IsLoopback)
				return false;

			var host = uri.Host.ToLowerInvariant();
			var path = uri.AbsolutePath.ToLowerInvariant();

			// Sign-in and single-sign-on pages show somebody is visiting a site, not where that leads.
			if (host.StartsWith("login.") || host.StartsWith("signin.") || host.StartsWith("auth.") || host.StartsWith("accounts."))
				return false;

			if (path.Contains("/oauth") || path.Contains("/signin") || path.Contains("/login"))
				return false;

			// Search engine results are the result of a search rather than the site itself.
			if (host.Contains("google.") || host.Contains("bing.com") || host.Contains("duckduckgo.") || host.Contains("yahoo."))
				if (path.StartsWith("/search") || (path == "/" && uri.Query.Contains("q=")))
					return false;

			return true;
		}

		private static string Text(IntPtr statement, int column)
		{
			var pointer = sqlite3_column_text16(statement, column);

			return pointer == IntPtr.Zero ? null : Marshal.PtrToStringUni(pointer);
		}
	}
}
