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
		private TrackHostApp app;

		public string Author => "Trackman";

		public string[] Extensions => new string[2] { "wpt", "plt" };

		public string FileTypeName => "Ozi waypoint and track file";

		public string PluginName => "Ozi reader";

		public string Version => typeof(OziReader).Assembly.GetName().Version.ToString();

		private void processTrack(int n, StreamReader reader)
		{
			bool flag = false;
			object track = app.CreateTrack();
			List<double> list = new List<double>();
			List<double> list2 = new List<double>();
			List<DateTime> list3 = new List<DateTime>();
			string text = null;
			while (!reader.EndOfStream)
			{
				string text2 = reader.ReadLine().Trim();
				n++;
				if (string.IsNullOrEmpty(text2))
				{
					continue;
				}
				// n is the physical line number, blank lines included, continued from the caller's
				// count; line 3 holds the feet flag and line 5 the track name.
				switch (n)
				{
				case 3:
					flag = text2.ToLower() == "altitude is in feet";
					continue;
				case 4:
				case 6:
					continue;
				case 5:
				{
					string[] array = text2.Split(',');
					if (array != null && array.Length >= 4)
					{
						text = array[3].Trim();
					}
					continue;
				}
				}
				string[] array2 = text2.Split(',');
				double? num = null;
				double? num2 = null;
				double? num3 = null;
				double? num4 = null;
				DateTime? dateTime = null;
				for (int i = 0; i < Math.Min(5, array2.Length); i++)
				{
					string text3 = array2[i].Trim();
					if (string.IsNullOrEmpty(text3))
					{
						continue;
					}
					switch (i)
					{
					case 0:
						num = double.Parse(text3);
						continue;
					case 1:
						num2 = double.Parse(text3);
						continue;
					case 2:
						// A value of 1 in the third field marks a new segment: the points gathered
						// so far are flushed as one segment and fresh lists are started, so the
						// marked point opens the next segment.
						if (int.TryParse(text3, out var result) && result == 1 && list.Count > 0 && list2.Count == list.Count)
						{
							// Times are passed only when every point had one; a partial time list
							// is dropped rather than misaligned with the coordinates.
							app.AddTrackSegment(track, list, list2, (list3.Count == list.Count) ? list3 : null);
							if (text != null)
							{
								app.AddTrackProperty(track, "name", text);
							}
							list = new List<double>();
							list2 = new List<double>();
							list3 = new List<DateTime>();
						}
						continue;
					case 3:
						num3 = double.Parse(text3);
						if (flag)
						{
							// Feet to metres, 0.3048 m per foot; 1000 ft becomes 304.8 m.
							num3 *= 0.3048;
						}
						continue;
					case 4:
						num4 = double.Parse(text3);
						// The fifth field is an OLE Automation date, days since 30 Dec 1899; 1.5
						// gives 31 Dec 1899 12:00, marked as UTC.
						dateTime = DateTime.SpecifyKind(DateTime.FromOADate(num4.Value), DateTimeKind.Utc);
						continue;
					}
				}
				if (num.HasValue && num2.HasValue)
				{
					list.Add(num.Value);
					list2.Add(num2.Value);
					if (dateTime.HasValue)
					{
						list3.Add(dateTime.Value);
					}
				}
			}
			if (list.Count > 0 && list2.Count == list.Count)
			{
				app.AddTrackSegment(track, list, list2, (list3.Count == list.Count) ? list3 : null);
				if (text != null)
				{
					app.AddTrackProperty(track, "name", text);
				}
			}
		}

		private void processWaypoint(int n, StreamReader reader)
		{
			while (!reader.EndOfStream)
			{
				string text = reader.ReadLine().Trim();
				n++;
				if (string.IsNullOrEmpty(text) || n == 3 || n == 4)
				{
					continue;
				}
				string[] array = text.Split(',');
				string text2 = null;
				double? num = null;
				double? num2 = null;
				DateTime? dateTime = null;
				for (int i = 0; i < Math.Min(10, array.Length); i++)
				{
					string text3 = array[i];
					switch (i)
					{
					case 1:
						text2 = text3.Trim();
						break;
					case 2:
						num = double.Parse(text3);
						break;
					case 3:
						num2 = double.Parse(text3);
						break;
					case 4:
						if (!string.IsNullOrWhiteSpace(text3))
						{
							dateTime = DateTime.SpecifyKind(DateTime.FromOADate(double.Parse(text3)), DateTimeKind.Utc);
						}
						break;
					}
				}
				if (num.HasValue && num2.HasValue)
				{
					// A point without a time gets default(DateTime).
					object point = app.CreatePoint(num.Value, num2.Value, dateTime ?? default(DateTime));
					app.AddPointProperty(point, "name", text2);
				}
			}
		}

		private void read(Stream sin)
		{
			bool flag = false;
			StreamReader streamReader = new StreamReader(sin);
			int num = 0;
			while (!streamReader.EndOfStream)
			{
				string text = streamReader.ReadLine().Trim();
				num++;
				if (string.IsNullOrEmpty(text))
				{
					continue;
				}
				// The two header lines are handled here; after line 2 the whole rest of the stream
				// is consumed by the process method, so reaching any later line throws.
				switch (num)
				{
				case 1:
					if (text.ToLower().Contains("waypoint"))
					{
						flag = true;
					}
					break;
				case 2:
					if (text != "WGS 84")
					{
						throw new InvalidDataException("OziReader: a formátum nem WGS 84");
					}
					if (flag)
					{
						processWaypoint(num, streamReader);
					}
					else
					{
						processTrack(num, streamReader);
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
			// Numbers are parsed with double.Parse under the invariant culture so a decimal point
			// reads the same on any machine; the caller's culture is put back before returning.
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
			app = caller;
			string result = null;
			bool flag = false;
			try
			{
				using (Stream stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					app.StartUnit();
					flag = true;
					read(stream);
					// EndUnit is called here and the flag cleared, so the finally block closes the
					// unit only when read or the file open failed after StartUnit.
					app.EndUnit((Dictionary<string, string>)null);
					flag = false;
					stream.Close();
				}
			}
			catch (Exception ex)
			{
				// Any failure becomes the returned text; null means the load succeeded.
				result = ex.ToString();
			}
			finally
			{
				if (flag)
				{
					app.EndUnit((Dictionary<string, string>)null);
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
