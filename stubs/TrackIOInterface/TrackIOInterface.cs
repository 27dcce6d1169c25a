// A stand-in for the mapping host application's plug-in interface, which ships with the host and
// is not in this project: written from what the plug-ins here call, and no more.
using System;
using System.Collections.Generic;
using System.IO;

namespace TrackIOInterface
{
	public interface TrackIOPlugin
	{
		string FileTypeName { get; }
		string[] Extensions { get; }
		string PluginName { get; }
		string Author { get; }
		string Version { get; }

		// Returns null when the file was read, else the error text.
		string LoadFile(string filename, TrackHostApp caller);
		string LoadStream(Stream stream, TrackHostApp caller);
	}

	// The host's side: tracks and points are objects the host makes and the plug-ins only hand back.
	public interface TrackHostApp
	{
		void StartUnit();
		void EndUnit(Dictionary<string, string> properties);
		object CreateTrack();
		void AddTrackSegment(object track, List<double> lat, List<double> lon, List<DateTime> times);
		void AddTrackProperty(object track, string name, string value);
		object CreatePoint();
		object CreatePoint(double lat, double lon, DateTime time);
		void SetPointPosition(object point, double lat, double lon, DateTime time);
		void AddPointProperty(object point, string name, string value);
		void AddPointProperty(object point, DateTime time);
	}
}
