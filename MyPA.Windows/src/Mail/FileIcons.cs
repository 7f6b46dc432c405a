using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MyPA.Mail
{
	/// <summary>
	/// The small icon Windows shows for a kind of file, by its extension, kept once read. The
	/// file need not exist: the shell is asked by name alone.
	/// </summary>
	internal static class FileIcons
	{
		private const uint ShgfiIcon = 0x100;
		private const uint ShgfiSmallIcon = 0x1;
		private const uint ShgfiUseFileAttributes = 0x10;
		private const uint FileAttributeNormal = 0x80;

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct ShFileInfo
		{
			public IntPtr Icon;
			public int IconIndex;
			public uint Attributes;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string DisplayName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string TypeName;
		}

		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr SHGetFileInfo(string path, uint attributes, ref ShFileInfo info, uint size, uint flags);

		[DllImport("user32.dll")]
		private static extern bool DestroyIcon(IntPtr icon);

		private static readonly Dictionary<string, ImageSource> Kept = new Dictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);

		/// <summary>The icon for a file of this name; null when the shell has none.</summary>
		public static ImageSource For(string fileName)
		{
			string extension = Path.GetExtension(fileName ?? string.Empty);
			lock (Kept)
			{
				if (Kept.TryGetValue(extension, out ImageSource kept)) return kept;
			}

			ImageSource image = null;
			try
			{
				var info = new ShFileInfo();
				SHGetFileInfo("file" + extension, FileAttributeNormal, ref info, (uint)Marshal.SizeOf(info),
					ShgfiIcon | ShgfiSmallIcon | ShgfiUseFileAttributes);
				if (info.Icon != IntPtr.Zero)
				{
					try
					{
						BitmapSource bitmap = Imaging.CreateBitmapSourceFromHIcon(info.Icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
						bitmap.Freeze();
						image = bitmap;
					}
					finally { DestroyIcon(info.Icon); }
				}
			}
			catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is COMException)
			{
				Logger.LogVerbose("No icon for " + extension + " files: " + ex.Message);
			}

			lock (Kept)
			{
				Kept[extension] = image;
			}
			return image;
		}

		/// <summary>The icon as a menu item's 16 by 16 image; null when there is none.</summary>
		public static object ImageFor(string fileName)
		{
			ImageSource source = For(fileName);
			return source == null ? null : new Image { Source = source, Width = 16, Height = 16 };
		}
	}
}
