/*
 * Loads track (.plt) and waypoint (.wpt) texts through the plug-in for each extension and checks
 * names, segment splits, day-number dates turned into UTC times, and the rejection of a datum
 * other than WGS 84.
 */
using System;
using System.Collections.Generic;
using TrackHost;
using Xunit;
using static TrackReaderTests.TestFiles;

namespace TrackReaderTests
{
	public class OziReaderTests
	{
		/// <summary>
		/// Header lines up to the point count: the datum line is WGS 84, and the fourth field of
		/// the fifth line carries the track name asserted below.
		/// </summary>
		const string trackHeader = "Track Point File Version 2.1\r\nWGS 84\r\nAltitude is in Feet\r\nReserved 3\r\n0,2,255,Morning walk,0,0,2,8421376\r\n4\r\n";

		[Fact]
		public void TrackWithNameAndTwoSegments()
		{
			// The third field is 1 on the first and third points, and the third is expected to
			// open a second segment. The last field is a day number: 44000.5 gives 2020-06-18
			// 12:00, .75 adds six more hours, and 44001.0 is the next midnight.
			List<Unit> units = Load("plt", trackHeader +
				"47.500000,19.000000,1,1000,44000.5\r\n" +
				"47.510000,19.010000,0,1010,44000.75\r\n" +
				"47.520000,19.020000,1,1020,44001.0\r\n", out string error);

			Assert.Null(error);
			Track track = Assert.Single(Assert.Single(units).Tracks);
			Assert.Contains(new KeyValuePair<string, string>("name", "Morning walk"), track.Properties);
			Assert.Equal(2, track.Segments.Count);
			Assert.Equal(new[] { 47.50, 47.51 }, track.Segments[0].ConvertAll(p => p.Lat));
			Assert.Equal(new[] { 19.00, 19.01 }, track.Segments[0].ConvertAll(p => p.Lon));
			Assert.Equal(new[] { Utc(2020, 6, 18, 12, 0), Utc(2020, 6, 18, 18, 0) }, track.Segments[0].ConvertAll(p => p.Time));
			// Kind is checked separately because DateTime equality ignores it.
			Assert.Equal(DateTimeKind.Utc, track.Segments[0][0].Time.Kind);
			Point opener = Assert.Single(track.Segments[1]);
			Assert.Equal((47.52, 19.02, Utc(2020, 6, 19, 0, 0)), (opener.Lat, opener.Lon, opener.Time));
		}

		[Fact]
		public void SegmentWithAnUndatedPointGetsNoTimes()
		{
			// The second point has an empty date field, and the whole segment is expected to lose
			// its times, including those of the dated first point.
			List<Unit> units = Load("plt", trackHeader + "47.5,19.0,1,0,44000.5\r\n47.6,19.1,0,0,\r\n", out string error);

			Assert.Null(error);
			List<Point> points = Assert.Single(Assert.Single(Assert.Single(units).Tracks).Segments);
			Assert.Equal(new[] { default(DateTime), default(DateTime) }, points.ConvertAll(p => p.Time));
		}

		[Fact]
		public void Waypoints()
		{
			// Camp has a date and a trailing Tents field, Well stops after its position, and Ford
			// has an empty date. Only the name is expected as a property.
			List<Unit> units = Load("wpt", "Waypoint File Version 1.1\r\nWGS 84\r\nReserved 2\r\nReserved 3\r\n" +
				"1,Camp,47.100000,19.200000,44000.5,0,1,3,0,65535,Tents\r\n" +
				"2,Well,-12.500000,130.750000\r\n" +
				"3,Ford,46.000000,18.500000,,0,1,3,0,65535\r\n", out string error);

			Assert.Null(error);
			List<Point> points = Assert.Single(units).Points;
			Assert.Equal(3, points.Count);
			Assert.Equal((47.1, 19.2, Utc(2020, 6, 18, 12, 0)), (points[0].Lat, points[0].Lon, points[0].Time));
			Assert.Equal(new[] { new KeyValuePair<string, string>("name", "Camp") }, points[0].Properties);
			Assert.Equal((-12.5, 130.75, default(DateTime)), (points[1].Lat, points[1].Lon, points[1].Time));
			Assert.Equal(new[] { new KeyValuePair<string, string>("name", "Well") }, points[1].Properties);
			Assert.Equal((46.0, 18.5, default(DateTime)), (points[2].Lat, points[2].Lon, points[2].Time));
		}

		[Fact]
		public void DatumOtherThanWgs84IsReturnedAsError()
		{
			Load("plt", "Track Point File Version 2.1\r\nPotsdam Rauenberg DHDN\r\n", out string error);

			Assert.Contains("WGS 84", error);
		}
	}
}
