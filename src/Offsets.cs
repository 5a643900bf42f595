/*
 * Keeps a fixed table of 107 work offsets in memory, indexed by offset number minus 54, and
 * persists it as one Point6F string per line in a file under the user's application data folder.
 * Number 53 is the zero offset: reads of it return a zero point and writes to it are ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PathMaster
{
	public static class Offsets
	{
		static Offsets()
		{
			_offsets = new List<MainWindow.Point6F>(MAX_OFFSETS);
			while (_offsets.Count < MAX_OFFSETS)
			{
				_offsets.Add(new MainWindow.Point6F());
			}
		}

		public static MainWindow.Point6F Get(int offs_num)
		{
			// Example: offset 60 reads index 6; numbers outside 54 to 160 return a fresh zero
			// point.
			if (offs_num >= OFFSET_START && offs_num - OFFSET_START < _offsets.Count)
			{
				return _offsets[offs_num - OFFSET_START];
			}
			return new MainWindow.Point6F();
		}

		public static void Set(int offs_num, MainWindow.Point6F value)
		{
			if (offs_num == ZERO_OFFSET)
			{
				return;
			}
			while (_offsets.Count < MAX_OFFSETS)
			{
				_offsets.Add(new MainWindow.Point6F());
			}
			if (offs_num >= OFFSET_START && offs_num - OFFSET_START < MAX_OFFSETS)
			{
				_offsets[offs_num - OFFSET_START] = value;
			}
		}

		public static float GetElm(int offs_num, int elm_pos)
		{
			return Get(offs_num)[elm_pos];
		}

		public static void LoadFromFile()
		{
			// Clearing first means a missing or unreadable file keeps only the entries read so
			// far; the exception is swallowed, the loop below pads the rest with zeros, and lines
			// past the 107th are ignored. A malformed line reads as a zero offset.
			_offsets.Clear();
			try
			{
				IniFile.EnsureDirectoryExists();
				foreach (string line in System.IO.File.ReadAllLines(file_name))
				{
					if (_offsets.Count >= MAX_OFFSETS)
					{
						break;
					}
					try
					{
						_offsets.Add(MainWindow.Point6F.FromString(line));
					}
					catch (FormatException)
					{
						_offsets.Add(new MainWindow.Point6F());
					}
				}
			}
			catch (Exception)
			{
			}
			while (_offsets.Count < MAX_OFFSETS)
			{
				_offsets.Add(new MainWindow.Point6F());
			}
		}

		public static void SaveToFile()
		{
			try
			{
				IniFile.EnsureDirectoryExists();
				System.IO.File.WriteAllLines(file_name, _offsets.ConvertAll((MainWindow.Point6F offs) => offs.ToString()));
			}
			catch (Exception exc)
			{
				System.Windows.MessageBox.Show("Error saving offsets: " + exc.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
			}
		}

		public static void SetElm(int offs_num, int elm_pos, float val)
		{
			if (offs_num != ZERO_OFFSET)
			{
				// Read-modify-write of a single element of the stored offset.
				Set(offs_num, Get(offs_num).SetElm(elm_pos, val));
			}
		}

		private static readonly string file_name = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PathMaster CNC", "Offsets.ini");

		public const int ZERO_OFFSET = 53;
		public const int OFFSET_START = 54;
		public const int MAX_OFFSETS = 107;

		private static readonly List<MainWindow.Point6F> _offsets;
	}
}
