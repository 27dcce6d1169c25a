using System;
using System.Collections.Generic;
using System.IO;
using TrackHost;
using TrackIOInterface;

namespace TrackReaderTests
{
	static class TestFiles
	{
		// Writes the text to a new file with the extension and loads it as the host's start does.
		public static List<Unit> Load(string extension, string text, out string error)
		{
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "." + extension);
			File.WriteAllText(path, text);
			try
			{
				return Program.Load(path, out TrackIOPlugin plugin, out error);
			}
			finally
			{
				File.Delete(path);
			}
		}

		public static DateTime Utc(int year, int month, int day, int hour, int minute)
		{
			return new DateTime(year, month, day, hour, minute, 0, DateTimeKind.Utc);
		}
	}
}
