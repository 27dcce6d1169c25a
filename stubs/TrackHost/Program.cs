// A plain stand-in for the mapping host application: it finds the track plug-ins beside it as the
// host does, loads one file through the plug-in that takes its extension and prints what it got.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using TrackIOInterface;

namespace TrackHost
{
	public class Unit
	{
		public List<Track> Tracks = new List<Track>();
		public List<Point> Points = new List<Point>();
	}

	public class Track
	{
		public List<KeyValuePair<string, string>> Properties = new List<KeyValuePair<string, string>>();
		public List<List<Point>> Segments = new List<List<Point>>();
	}

	public class Point
	{
		// NaN until a position is set; default(DateTime) means no time.
		public double Lat = double.NaN;
		public double Lon = double.NaN;
		public DateTime Time;
		public List<KeyValuePair<string, string>> Properties = new List<KeyValuePair<string, string>>();
	}

	public class Host : TrackHostApp
	{
		public List<Unit> Units = new List<Unit>();
		private Unit unit;

		public void StartUnit()
		{
			unit = new Unit();
			Units.Add(unit);
		}

		public void EndUnit(Dictionary<string, string> properties)
		{
			unit = null;
		}

		public object CreateTrack()
		{
			Track track = new Track();
			unit.Tracks.Add(track);
			return track;
		}

		public void AddTrackSegment(object track, List<double> lat, List<double> lon, List<DateTime> times)
		{
			// A point past the end of the time list, or any point of a null list, has no time.
			((Track)track).Segments.Add(lat.Select((value, i) => new Point { Lat = value, Lon = lon[i], Time = (times != null && i < times.Count) ? times[i] : default(DateTime) }).ToList());
		}

		public void AddTrackProperty(object track, string name, string value)
		{
			((Track)track).Properties.Add(new KeyValuePair<string, string>(name, value));
		}

		public object CreatePoint()
		{
			Point point = new Point();
			unit.Points.Add(point);
			return point;
		}

		public object CreatePoint(double lat, double lon, DateTime time)
		{
			object point = CreatePoint();
			SetPointPosition(point, lat, lon, time);
			return point;
		}

		public void SetPointPosition(object point, double lat, double lon, DateTime time)
		{
			((Point)point).Lat = lat;
			((Point)point).Lon = lon;
			AddPointProperty(point, time);
		}

		public void AddPointProperty(object point, string name, string value)
		{
			((Point)point).Properties.Add(new KeyValuePair<string, string>(name, value));
		}

		public void AddPointProperty(object point, DateTime time)
		{
			if (time != default(DateTime))
				((Point)point).Time = time;
		}
	}

	public static class Program
	{
		// Loads every *Plugin.dll in the host's folder, takes the plug-in whose Extensions hold the
		// file's extension and loads the file through it. plugin is null when none takes it; error is
		// the text the plug-in returned, null when the file was read.
		public static List<Unit> Load(string path, out TrackIOPlugin plugin, out string error)
		{
			string extension = Path.GetExtension(path).TrimStart('.');
			plugin = Directory.GetFiles(AppContext.BaseDirectory, "*Plugin.dll")
				.SelectMany(file => Assembly.LoadFrom(file).GetTypes())
				.Where(type => typeof(TrackIOPlugin).IsAssignableFrom(type) && !type.IsAbstract)
				.Select(type => (TrackIOPlugin)Activator.CreateInstance(type))
				.FirstOrDefault(candidate => candidate.Extensions.Any(e => string.Equals(e, extension, StringComparison.OrdinalIgnoreCase)));
			Host host = new Host();
			error = plugin?.LoadFile(path, host);
			return host.Units;
		}

		public static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.WriteLine("usage: dotnet run --project stubs/TrackHost -- <file.gpx|file.plt|file.wpt>");
				return 1;
			}
			List<Unit> units = Load(args[0], out TrackIOPlugin plugin, out string error);
			if (plugin == null)
			{
				Console.WriteLine("No plug-in reads '" + Path.GetExtension(args[0]) + "' files");
				return 1;
			}
			Console.WriteLine(plugin.PluginName + " " + plugin.Version + " by " + plugin.Author + " (" + plugin.FileTypeName + ")");
			if (error != null)
			{
				Console.WriteLine(error);
				return 1;
			}
			for (int u = 0; u < units.Count; u++)
			{
				Console.WriteLine("Unit " + (u + 1));
				for (int t = 0; t < units[u].Tracks.Count; t++)
				{
					Console.WriteLine("  Track " + (t + 1));
					printProperties("    ", units[u].Tracks[t].Properties);
					for (int s = 0; s < units[u].Tracks[t].Segments.Count; s++)
					{
						Console.WriteLine("    Segment " + (s + 1));
						foreach (Point point in units[u].Tracks[t].Segments[s])
							Console.WriteLine("      " + describe(point));
					}
				}
				for (int p = 0; p < units[u].Points.Count; p++)
				{
					Console.WriteLine("  Point " + (p + 1) + ": " + describe(units[u].Points[p]));
					printProperties("    ", units[u].Points[p].Properties);
				}
			}
			return 0;
		}

		private static string describe(Point point)
		{
			string text = string.Format(CultureInfo.InvariantCulture, "{0:F6} {1:F6}", point.Lat, point.Lon);
			if (point.Time != default(DateTime))
				text += " " + point.Time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
			return text;
		}

		private static void printProperties(string indent, List<KeyValuePair<string, string>> properties)
		{
			foreach (KeyValuePair<string, string> property in properties)
				Console.WriteLine(indent + property.Key + ": " + property.Value);
		}
	}
}
