/*
 * Imports waypoint (.wpt) and track (.plt) text files into a host application through the
 * TrackHostApp interface. LoadFile opens the file, switches the thread culture to invariant, wraps
 * the import in a StartUnit/EndUnit pair, and returns error text or null. read uses the first line
 * to choose waypoint or track mode and requires the second line to be WGS 84. It then passes the
 * reader and its line count to processWaypoint or processTrack, which read the rest of the stream.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using TrackIOInterface;

namespace OziReaderPlugin
{
	public class OziReader : TrackIOPlugin
	{
		/// <summary>
		/// Set only for the duration of LoadFile, so the private readers work only inside that
		/// call.
		/// </summary>
		private TrackHostApp app;

		public string Author => "Trackman";

		public string[] Extensions => new string[] { "wpt", "plt" };

		public string FileTypeName => "Ozi waypoint and track file";

		public string PluginName => "Ozi reader";

		public string Version => typeof(OziReader).Assembly.GetName().Version.ToString();

		private void processTrack(int n, StreamReader reader)
		{
			bool altitudeInFeet = false;
			object track = app.CreateTrack();
			List<double> latitudes = new List<double>();
			List<double> longitudes = new List<double>();
			List<DateTime> times = new List<DateTime>();
			string trackName = null;
			while (!reader.EndOfStream)
			{
				string line = reader.ReadLine().Trim();
				n++;
				if (string.IsNullOrEmpty(line))
				{
					continue;
				}
				switch (n)
				{
				case 3:
					// Altitude counts as feet only on an exact, case-insensitive match.
					altitudeInFeet = line.ToLower() == "altitude is in feet";
					continue;
				case 4:
				case 6:
					continue;
				case 5:
				{
					string[] headerFields = line.Split(',');
					if (headerFields != null && headerFields.Length >= 4)
					{
						trackName = headerFields[3].Trim();
					}
					continue;
				}
				}
				string[] fields = line.Split(',');
				double? lat = null;
				double? lon = null;
				double? altitude = null;
				DateTime? time = null;
				for (int i = 0; i < Math.Min(5, fields.Length); i++)
				{
					string field = fields[i].Trim();
					if (string.IsNullOrEmpty(field))
					{
						continue;
					}
					switch (i)
					{
					case 0:
						lat = double.Parse(field);
						continue;
					case 1:
						lon = double.Parse(field);
						continue;
					case 2:
						// A segment flag of 1 flushes the points collected so far before this
						// line's point is appended, so that point begins the new segment; the name
						// is added again on every flush.
						if (int.TryParse(field, out var result) && result == 1 && latitudes.Count > 0 && longitudes.Count == latitudes.Count)
						{
							// Times are passed only when every point had one, since a shorter list
							// would not line up with the coordinates.
							app.AddTrackSegment(track, latitudes, longitudes, (times.Count == latitudes.Count) ? times : null);
							if (trackName != null)
							{
								app.AddTrackProperty(track, "name", trackName);
							}
							latitudes = new List<double>();
							longitudes = new List<double>();
							times = new List<DateTime>();
						}
						continue;
					case 3:
						altitude = double.Parse(field);
						if (altitudeInFeet)
						{
							// Converts feet to metres, e.g. 1000 ft becomes 304.8 m.
							altitude *= 0.3048;
						}
						continue;
					case 4:
						// OLE Automation date (days since 30 Dec 1899, so 1.5 is 31 Dec 1899
						// 12:00), labelled UTC without shifting the clock.
						time = DateTime.SpecifyKind(DateTime.FromOADate(double.Parse(field)), DateTimeKind.Utc);
						continue;
					}
				}
				if (lat.HasValue && lon.HasValue)
				{
					latitudes.Add(lat.Value);
					longitudes.Add(lon.Value);
					if (time.HasValue)
					{
						times.Add(time.Value);
					}
				}
			}
			// Flushes the final segment, which no later flag line closes.
			if (latitudes.Count > 0 && longitudes.Count == latitudes.Count)
			{
				app.AddTrackSegment(track, latitudes, longitudes, (times.Count == latitudes.Count) ? times : null);
				if (trackName != null)
				{
					app.AddTrackProperty(track, "name", trackName);
				}
			}
		}

		/// <summary>
		/// Each record is read as name, latitude, longitude and an optional date in fields 1 to 4;
		/// field 0 and fields past 4 are ignored.
		/// </summary>
		private void processWaypoint(int n, StreamReader reader)
		{
			while (!reader.EndOfStream)
			{
				string line = reader.ReadLine().Trim();
				n++;
				if (string.IsNullOrEmpty(line) || n == 3 || n == 4)
				{
					continue;
				}
				string[] fields = line.Split(',');
				string name = null;
				double? lat = null;
				double? lon = null;
				DateTime? time = null;
				for (int i = 0; i < Math.Min(10, fields.Length); i++)
				{
					string field = fields[i];
					switch (i)
					{
					case 1:
						name = field.Trim();
						break;
					case 2:
						lat = double.Parse(field);
						break;
					case 3:
						lon = double.Parse(field);
						break;
					case 4:
						if (!string.IsNullOrWhiteSpace(field))
						{
							time = DateTime.SpecifyKind(DateTime.FromOADate(double.Parse(field)), DateTimeKind.Utc);
						}
						break;
					}
				}
				if (lat.HasValue && lon.HasValue)
				{
					// A record without a date gets DateTime.MinValue.
					object point = app.CreatePoint(lat.Value, lon.Value, time ?? default(DateTime));
					app.AddPointProperty(point, "name", name);
				}
			}
		}

		private void read(Stream sin)
		{
			bool isWaypointFile = false;
			StreamReader streamReader = new StreamReader(sin);
			int n = 0;
			while (!streamReader.EndOfStream)
			{
				string line = streamReader.ReadLine().Trim();
				n++;
				if (string.IsNullOrEmpty(line))
				{
					continue;
				}
				switch (n)
				{
				case 1:
					if (line.ToLower().Contains("waypoint"))
					{
						isWaypointFile = true;
					}
					break;
				case 2:
					if (line != "WGS 84")
					{
						throw new InvalidDataException("OziReader: a formátum nem WGS 84");
					}
					if (isWaypointFile)
					{
						processWaypoint(n, streamReader);
					}
					else
					{
						processTrack(n, streamReader);
					}
					break;
				default:
					throw new Exception("OziReader: nem a file végéig tartott a beolvasás");
				}
			}
		}

		public string LoadFile(string filename, TrackHostApp caller)
		{
			CultureInfo currentCulture = Thread.CurrentThread.CurrentCulture;
			// Invariant culture makes double.Parse accept a dot decimal separator whatever the
			// user's locale; the culture is restored below.
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
			app = caller;
			string result = null;
			// Ensures EndUnit is called once even when read throws.
			bool unitStarted = false;
			try
			{
				using (Stream stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					app.StartUnit();
					unitStarted = true;
					read(stream);
					app.EndUnit(null);
					unitStarted = false;
					stream.Close();
				}
			}
			catch (Exception ex)
			{
				// Failures are returned as text instead of thrown; null signals success.
				result = ex.ToString();
			}
			finally
			{
				if (unitStarted)
				{
					app.EndUnit(null);
				}
			}
			app = null;
			Thread.CurrentThread.CurrentCulture = currentCulture;
			return result;
		}

		public string LoadStream(Stream stream, TrackHostApp caller)
		{
			throw new NotSupportedException();
		}
	}
}
