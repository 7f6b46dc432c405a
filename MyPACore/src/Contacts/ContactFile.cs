using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MyPA.MachineLearning;
using Newtonsoft.Json;

namespace MyPA.Contacts
{
	/// <summary>
	/// <para>
	/// The on-disk form of the contact records and the contact decisions.
	/// Two files — <see cref="RecordsPath"/> and <see cref="DecisionsPath"/>
	/// — because the records can be rebuilt from Sent Items and the
	/// decisions cannot.
	/// </para>
	/// <para>
	/// Both are written whole through the protect and unprotect functions the
	/// file is given; <see cref="ForSweepModel"/> takes them from the Sweep
	/// learning store.
	/// </para>
	/// </summary>
	public sealed class ContactFile
	{
		/// <summary>
		/// How far back the records reach. A record last seen before this is
		/// dropped when the records are loaded.
		/// </summary>
		public static readonly TimeSpan Retention = TimeSpan.FromDays(730);

		/// <summary>The version this build reads and writes. Anything else is discarded.</summary>
		public const int RecordsVersion = 2;

		/// <summary>
		/// A decisions file written with a lower version is still read; only a higher one is set
		/// aside.
		/// </summary>
		public const int DecisionsVersion = 1;

		private const string RecordsFileName = "contacts.bin";
		private const string DecisionsFileName = "contact-decisions.bin";

		/// <summary>
		/// Both files live in this one directory; it is created on first write if absent.
		/// </summary>
		private readonly string _directory;
		private readonly Func<string, byte[]> _protect;
		private readonly Func<byte[], string> _unprotect;
		private readonly Func<DateTime> _now;
		/// <summary>
		/// One gate serialises every load, save and delete on this instance, so a read never sees
		/// the temporary swap half done.
		/// </summary>
		private readonly object _gate = new object();

		public ContactFile(string directory, Func<string, byte[]> protect, Func<byte[], string> unprotect, Func<DateTime> now = null)
		{
			_directory = directory ?? throw new ArgumentNullException(nameof(directory));
			_protect = protect ?? throw new ArgumentNullException(nameof(protect));
			_unprotect = unprotect ?? throw new ArgumentNullException(nameof(unprotect));
			// Injectable so retention cutoffs and set-aside file names can be fixed in tests.
			_now = now ?? (() => DateTime.Now);
		}

		/// <summary>A file over the Sweep model's directory.</summary>
		public static ContactFile ForSweepModel()
		{
			var store = SweepLearningStore.Instance;
			return new ContactFile(store.RootDirectory, store.ProtectContactData, store.UnprotectContactData);
		}

		public string RecordsPath => Path.Combine(_directory, RecordsFileName);
		public string DecisionsPath => Path.Combine(_directory, DecisionsFileName);

		public ContactFileRecords LoadRecords()
		{
			lock (_gate)
			{
				string path = RecordsPath;
				if (!File.Exists(path))
					return ContactFileRecords.Empty;
				try
				{
					// Any failure to unprotect or parse lands in the catch below and yields empty
					// records, since they can be rebuilt.
					var dto = JsonConvert.DeserializeObject<RecordsDto>(_unprotect(File.ReadAllBytes(path)));
					if (dto == null || dto.Version != RecordsVersion)
					{
						Logger.LogInfo($"The contact records are version {dto?.Version.ToString() ?? "unknown"}, not {RecordsVersion}; "
							+ "discarding them to be rebuilt from Sent Items.");
						return ContactFileRecords.Empty;
					}
					// With the two-year retention, a load on 10 March 2025 keeps records last seen
					// on or after 11 March 2023.
					var cutoff = _now() - Retention;
					// Null entries and entries whose key the record constructor rejects are
					// dropped rather than failing the whole load.
					var records = (dto.Records ?? new List<RecordDto>())
						.Where(r => r != null && r.LastSeen >= cutoff)
						.Select(r => new ContactRecord(r.Key, r.Name, r.LastSeen, r.Count, r.Accounts, r.Aliases))
						.Where(r => r.Key != null).ToList();
					// Marks are keyed case-insensitively; blank keys and null values are skipped
					// so one bad entry does not discard the rest.
					var marks = new Dictionary<string, SentMailMark>(StringComparer.OrdinalIgnoreCase);
					foreach (var pair in dto.Marks ?? new Dictionary<string, SentMailMark>())
					{
						if (!string.IsNullOrEmpty(pair.Key) && pair.Value != null)
							marks[pair.Key] = pair.Value;
					}
					return new ContactFileRecords(records, marks);
				}
				catch (Exception ex)
				{
					Logger.LogError("Could not read the contact records; they will be rebuilt from Sent Items.", ex);
					return ContactFileRecords.Empty;
				}
			}
		}

		/// <summary>
		/// Writes outside the gate's lock here, but Write takes it, so the file swap itself is
		/// still serialised.
		/// </summary>
		public void SaveRecords(IEnumerable<ContactRecord> records, IReadOnlyDictionary<string, SentMailMark> marks)
		{
			// Building ToDictionary with a case-insensitive comparer throws on two keys differing
			// only in case.
			var dto = new RecordsDto
			{
				Version = RecordsVersion,
				Marks = (marks ?? new Dictionary<string, SentMailMark>()).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase),
				Records = (records ?? Enumerable.Empty<ContactRecord>())
						.Where(r => r?.Key != null)
						.Select(r => new RecordDto
						{
							Key = r.Key,
							Name = r.DisplayName,
							LastSeen = r.LastSeen,
							Count = r.MessageCount,
							Accounts = r.Accounts.ToList(),
							Aliases = r.Aliases.Count > 0 ? r.Aliases.ToList() : null
						}).ToList()
			};
			Write(RecordsPath, JsonConvert.SerializeObject(dto));
		}

		/// <summary>
		/// The decisions, or none if there are none. Unlike the records, an
		/// unreadable file here is set <i>aside</i> rather than discarded — a
		/// merge the user confirmed has no other home — but it is always set
		/// aside, never trusted half-read.
		/// </summary>
		public ContactDecisions LoadDecisions(out bool setAside)
		{
			setAside = false;
			lock (_gate)
			{
				string path = DecisionsPath;
				if (!File.Exists(path))
					return ContactDecisions.None;
				try
				{
					// An empty or missing file body deserialises to null and is treated as
					// unreadable, not as no decisions.
					var dto = JsonConvert.DeserializeObject<DecisionsDto>(_unprotect(File.ReadAllBytes(path)));
					if (dto == null)
						throw new InvalidDataException("The contact decisions file is empty.");
					// A newer version is one this build does not understand,
					// but still a user's decisions — setting them aside is
					// better than reading them as though they said nothing.
					if (dto.Version > DecisionsVersion)
						throw new InvalidDataException($"The contact decisions were written by a newer MyPA (version {dto.Version}).");
					// Null merge entries and merges without an id are skipped; the hidden list and
					// categories are passed as read, possibly null.
					return new ContactDecisions(
						hiddenKeys: dto.Hidden,
						merges: (dto.Merges ?? new List<MergeDto>())
							.Where(m => m != null && !string.IsNullOrEmpty(m.Id))
							.Select(m => new ContactMergeGroup(m.Id, m.Keys, m.Name)),
						categories: dto.Categories);
				}
				catch (Exception ex)
				{
					// The timestamp keeps each set-aside copy distinct, so repeated failures do
					// not overwrite an earlier backup.
					string backup = path + ".unreadable-" + _now().ToString("yyyyMMdd-HHmmss");
					Logger.LogError($"Could not read the contact decisions; set aside as {Path.GetFileName(backup)}.", ex);
					// If the move fails the unreadable file stays in place and will be set aside
					// again on the next load.
					try { File.Move(path, backup); }
					catch (Exception moveError) { Logger.LogError("Could not set the unreadable contact decisions aside.", moveError); }
					setAside = true;
					return ContactDecisions.None;
				}
			}
		}

		public void SaveDecisions(ContactDecisions decisions)
		{
			var d = decisions ?? ContactDecisions.None;
			var dto = new DecisionsDto
			{
				Version = DecisionsVersion,
				Hidden = d.HiddenKeys.OrderBy(k => k, StringComparer.Ordinal).ToList(),
				Merges = d.Merges.Select(m => new MergeDto { Id = m.Id, Keys = m.Keys.ToList(), Name = m.DisplayName }).ToList(),
				Categories = d.Categories.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)
			};
			Write(DecisionsPath, JsonConvert.SerializeObject(dto));
		}

		/// <summary>
		/// Deletes both files. A file that cannot be deleted is logged, not
		/// thrown.
		/// </summary>
		public void DeleteAll()
		{
			lock (_gate)
			{
				foreach (var path in new[] { RecordsPath, DecisionsPath })
				{
					try { if (File.Exists(path)) File.Delete(path); }
					catch (Exception ex) { Logger.LogError($"Could not delete {Path.GetFileName(path)}.", ex); }
				}
			}
		}

		// Protect to a temporary file and swap it in, so a crash mid-write
		// leaves the previous file rather than a half-written one.
		private void Write(string path, string json)
		{
			lock (_gate)
			{
				Directory.CreateDirectory(_directory);
				var temporary = path + ".tmp";
				// A leftover temporary file from an earlier crash is simply overwritten.
				File.WriteAllBytes(temporary, _protect(json));
				// File.Replace needs an existing destination, so a first write moves the temporary
				// file instead.
				if (File.Exists(path))
					File.Replace(temporary, path, null);
				else
					File.Move(temporary, path);
			}
		}

		// Plain DTOs, named for what is stored.
		private sealed class RecordsDto
		{
			public int Version { get; set; }
			public Dictionary<string, SentMailMark> Marks { get; set; }
			public List<RecordDto> Records { get; set; }
		}

		private sealed class RecordDto
		{
			public string Key { get; set; }
			public string Name { get; set; }
			public DateTime LastSeen { get; set; }
			public int Count { get; set; }
			public List<string> Accounts { get; set; }
			[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
			public List<string> Aliases { get; set; }
		}

		private sealed class DecisionsDto
		{
			public int Version { get; set; }
			public List<string> Hidden { get; set; }
			public List<MergeDto> Merges { get; set; }
			public Dictionary<string, string> Categories { get; set; }
		}

		private sealed class MergeDto
		{
			public string Id { get; set; }
			public List<string> Keys { get; set; }
			public string Name { get; set; }
		}
	}
}
