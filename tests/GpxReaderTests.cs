/*
 * Feeds small GPX documents through the plug-in chosen by the .gpx extension and checks what
 * reaches the host: track properties, one segment per trkseg, times kept aligned with their
 * points, waypoint properties, and error texts that are returned rather than thrown.
 */
using System;
using System.Collections.Generic;
using TrackHost;
using Xunit;
using static TrackReaderTests.TestFiles;

namespace TrackReaderTests
{
	public class GpxReaderTests
	{
		/// <summary>
		/// Wraps the given trkpt elements in one gpx, trk and trkseg, then fails unless no error
		/// came back and there is exactly one unit, one track and one segment.
		/// </summary>
		static List<Point> segment(string trkpts)
		{
			List<Unit> units = Load("gpx", "<gpx><trk><trkseg>" + trkpts + "</trkseg></trk></gpx>", out string error);
			Assert.Null(error);
			return Assert.Single(Assert.Single(Assert.Single(units).Tracks).Segments);
		}

		[Fact]
		public void TrackWithNameDescAndTwoSegments()
		{
			// The file-level name, desc and url and the point-level ele, extensions, name and link
			// are all present, so the assertions show they stay off the track and its points.
			List<Unit> units = Load("gpx", @"<?xml version=""1.0""?>
<gpx version=""1.1"" xmlns=""http://www.topografix.com/GPX/1/1"">
  <name>Day out</name><desc>GPX 1.0 file-level fields</desc><url>http://example.com</url>
  <trk><name>Morning</name><desc>Walk</desc>
    <trkseg>
      <trkpt lat=""47.5"" lon=""19.25""><ele>100</ele><time>2020-05-01T10:00:00Z</time><extensions><speed>3</speed></extensions></trkpt>
      <trkpt lat=""47.75"" lon=""19.5""><time>2020-05-01T10:01:00Z</time><name>P2</name><desc>Bench</desc><url>http://example.com/p</url><link href=""http://example.com/p2""><type>text/html</type></link></trkpt>
    </trkseg>
    <trkseg><trkpt lat=""-33.5"" lon=""-70.75""/></trkseg>
  </trk>
</gpx>", out string error);

			Assert.Null(error);
			Track track = Assert.Single(Assert.Single(units).Tracks);
			// This is an exact, ordered list: only the track's own name and desc appear, and none
			// of the file-level fields.
			Assert.Equal(new[] { new KeyValuePair<string, string>("name", "Morning"), new KeyValuePair<string, string>("desc", "Walk") }, track.Properties);
			Assert.Equal(2, track.Segments.Count);
			Assert.Equal(new[] { 47.5, 47.75 }, track.Segments[0].ConvertAll(p => p.Lat));
			Assert.Equal(new[] { 19.25, 19.5 }, track.Segments[0].ConvertAll(p => p.Lon));
			// Utc builds UTC values, but DateTime equality compares ticks only, so this line does
			// not check Kind.
			Assert.Equal(new[] { Utc(2020, 5, 1, 10, 0), Utc(2020, 5, 1, 10, 1) }, track.Segments[0].ConvertAll(p => p.Time));
			Point last = Assert.Single(track.Segments[1]);
			Assert.Equal((-33.5, -70.75, default(DateTime)), (last.Lat, last.Lon, last.Time));
		}

		[Fact]
		public void PointWithoutTimeKeepsNoTimeBetweenTimedPoints()
		{
			List<Point> points = segment(@"<trkpt lat=""1"" lon=""2""><time>2020-05-01T10:00:00Z</time></trkpt>
<trkpt lat=""3"" lon=""4""/>
<trkpt lat=""5"" lon=""6""><time>2020-05-01T10:02:00Z</time></trkpt>");

			// The untimed middle point must not shift the times: 10:02 stays on the third point
			// and does not move to the second.
			Assert.Equal(new[] { Utc(2020, 5, 1, 10, 0), default(DateTime), Utc(2020, 5, 1, 10, 2) }, points.ConvertAll(p => p.Time));
		}

		[Fact]
		public void DroppedPointTakesItsTimeWithIt()
		{
			// The first trkpt has no lat and is expected to be dropped.
			List<Point> points = segment(@"<trkpt lon=""19.4""><time>2020-05-01T10:03:00Z</time></trkpt>
<trkpt lat=""47.5"" lon=""19.5""><time>2020-05-01T10:04:00Z</time></trkpt>
<trkpt lat=""47.25"" lon=""19.75""/>");

			Assert.Equal(new[] { 47.5, 47.25 }, points.ConvertAll(p => p.Lat));
			// Its 10:03 must go with it: 47.5 keeps 10:04 and 47.25 gets no time, rather than
			// 10:03 and 10:04.
			Assert.Equal(new[] { Utc(2020, 5, 1, 10, 4), default(DateTime) }, points.ConvertAll(p => p.Time));
		}

		[Fact]
		public void Waypoints()
		{
			List<Unit> units = Load("gpx", @"<gpx>
<wpt lat=""47.5"" lon=""19.25""><ele>120.5</ele><time>2020-05-01T09:00:00Z</time><name>Camp</name><desc>Tents</desc><link href=""http://example.com/camp""><text>site</text><type>text/html</type></link><type>Campground</type></wpt>
<wpt lat=""-12.5"" lon=""130.75""><name>Well</name></wpt>
</gpx>", out string error);

			Assert.Null(error);
			List<Point> points = Assert.Single(units).Points;
			Assert.Equal(2, points.Count);
			Assert.Equal((47.5, 19.25, Utc(2020, 5, 1, 9, 0)), (points[0].Lat, points[0].Lon, points[0].Time));
			// Turning the list into a dictionary ignores order but demands the exact key set: ele
			// and time stay as text, link keeps only its href, the link's text and type are
			// absent, and the point's type becomes gpx_type.
			Assert.Equal(new Dictionary<string, string> { ["ele"] = "120.5", ["time"] = "2020-05-01T09:00:00Z", ["name"] = "Camp", ["desc"] = "Tents", ["link"] = "http://example.com/camp", ["gpx_type"] = "Campground" }, new Dictionary<string, string>(points[0].Properties));
			Assert.Equal((-12.5, 130.75, default(DateTime)), (points[1].Lat, points[1].Lon, points[1].Time));
			Assert.Equal(new[] { new KeyValuePair<string, string>("name", "Well") }, points[1].Properties);
		}

		/// <summary>
		/// Assert.Contains only needs each message inside the returned text. In the second case
		/// trkpt sits straight in trk, so counting gpx, trk and trkpt gives level 3.
		/// </summary>
		[Theory]
		[InlineData("<kml><trk/></kml>", "unknown element: kml")]
		[InlineData("<gpx><trk><trkpt lat=\"1\" lon=\"2\"/></trk></gpx>", "element <trkpt> is at invalid level 3")]
		[InlineData("<gpx><wpt lat=\"91\" lon=\"2\"/></gpx>", "lat value must be between -90 and 90")]
		public void ErrorsAreReturnedAsText(string gpx, string message)
		{
			Load("gpx", gpx, out string error);

			Assert.Contains(message, error);
		}
	}
}
