/*
 * Reads GPX XML from a file into a host application through TrackHostApp callbacks: tracks with
 * their segments of lat/lon/time points, and waypoints with name, description, link, type,
 * elevation and time properties. LoadFile switches to the invariant culture, opens the file, wraps
 * the read in a StartUnit/EndUnit pair and turns any exception into returned error text. read
 * checks the top level and hands the gpx root to processElement, which recurses once per element.
 * That recursion checks each known element against its allowed parent and depth, skips unknown
 * subtrees, and reports values to the host as end tags are reached. The open track, waypoint and
 * segment lists live in fields shared by the recursive calls, so start tags must set them up
 * before children add to them.
 */
using System;
using System.Xml;
using TrackIOInterface;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Globalization;
using System.Threading;

namespace MapPainterGpxReaderPlugin
{
	
	class GpxReader : TrackIOPlugin
	{
		
		/// <summary>
		/// Used both as the elevation element name and as the property key for waypoint elevation.
		/// </summary>
		public const string TRKPT_ELE_EXTRA_NAME = "ele";
		
		/// <summary>
		/// Parallel lists for the segment being read: created at the trkseg start tag, filled as
		/// each trkpt ends, handed to the host at the trkseg end tag and then set to null.
		/// </summary>
		private List<double> currentcontour_lat;
		private List<double> currentcontour_lon;
		/// <summary>
		/// One time per point, padded with default(DateTime) for points without a time element so
		/// index i matches lat/lon index i; it can end shorter than the coordinate lists when the
		/// last points have no time.
		/// </summary>
		private List<DateTime> currentcontour_time;
			
		/// <summary>
		/// Opaque host handles from CreateTrack and CreatePoint, only passed back to the host; null
		/// outside a trk or wpt.
		/// </summary>
		private object currenttrack;
		private int currenttrack_num_contours;
		private object currentwaypoint;
		
		/// <summary>
		/// float.MinValue marks that no elevation has been read; reset at each trkpt and wpt start
		/// tag.
		/// </summary>
		private float currentele;
		
		private string currenttime;


		public string FileTypeName { get => "GPX file"; }

		public string[] Extensions => new string[] {"gpx"};

		public string PluginName { get => "GPX reader"; }

		public string Author => "Waymaker";

		public string Version => GetType().Assembly.GetName().Version.ToString();
		

		/// <summary>
		/// Host for the duration of one load; every callback in processElement goes through it.
		/// </summary>
		private TrackHostApp app;
		
		public GpxReader()
		{
			currenttrack = null;
			currenttrack_num_contours = 0;
			currentwaypoint = null;
			currentele = float.MinValue;
			currenttime = null;
		}
		
		public void read(Stream ist)
		{
			var sets = new XmlReaderSettings();
			// Whitespace and comment nodes are dropped so only elements, attributes, text and
			// CDATA reach processElement.
			sets.ConformanceLevel = ConformanceLevel.Auto;
			sets.IgnoreWhitespace = true;
			sets.IgnoreComments = true;
			XmlReader xsr = XmlReader.Create(ist, sets);
			
			bool foundgpxroot = false;
			// Only top-level elements arrive here; processElement consumes everything up to the
			// gpx end tag, so a second top-level element that is not gpx throws.
			while (xsr.Read())
			{
				if (xsr.NodeType == XmlNodeType.Element)
				{
					string element = xsr.LocalName;
					if (element.Equals("gpx"))
					{
						foundgpxroot = true;
						// Depth 1 and the pseudo-parent "document root" are what the level check
						// expects for gpx.
						processElement(xsr, 1, element, "document root", false, false);
					}
					else
						throw new Exception("GpxReader: unknown element: "+element);
				}
			}
			xsr.Close();
			if (!foundgpxroot)
				throw new Exception("GpxReader: empty gpx file (no gpx tag at the root of the document)");
		}
		
		/// <summary>
		/// Handles one element whose start tag the reader is on. d is its depth (gpx 1, trk and wpt
		/// 2, trkseg 3, trkpt 4, ele and time under trkpt 5). invalid marks a subtree being
		/// skipped, and fakeend says the element is empty and has no end tag. It returns after
		/// handling its own end tag, with all children consumed by recursive calls.
		/// </summary>
		void processElement(XmlReader xsr, int d, string element, string parent_element, bool invalid, bool fakeend)
		{
			// Unknown elements and everything inside them are consumed without effect; nested
			// elements recurse with invalid = true, so their end tags are eaten by the inner calls
			// and the first end tag seen here is this element's own.
			if (invalid || (!element.Equals("gpx") && !element.Equals("trk") && !element.Equals("trkseg") && !element.Equals("trkpt") && !element.Equals("wpt") && !element.Equals("name") && !element.Equals("desc") && !element.Equals("url") && !element.Equals(TRKPT_ELE_EXTRA_NAME) && !element.Equals("time") && !element.Equals("link") && !element.Equals("type")))
			{
				// An empty element has no end tag, so reading on would swallow the parent's end
				// tag.
				if (xsr.IsEmptyElement)
					return;
				while (xsr.Read())
				{
					XmlNodeType nt = xsr.NodeType;
					if (nt == XmlNodeType.Element)
					{
						string element1 = xsr.LocalName;
						processElement(xsr, d+1, element1, element, true, false);
					}
					if (nt == XmlNodeType.EndElement)
						return;
				}
			}
			
			// Each clause allows one element under one parent (at one depth, except type under link,
			// which stands wherever link does); an element matching no clause aborts the whole load
			// with this exception.
			if ((!element.Equals("gpx") || d != 1 || !parent_element.Equals("document root")) &&
			    (!element.Equals("trk") || d != 2 || !parent_element.Equals("gpx")) &&
			    (!element.Equals("name") || d != 3 || (!parent_element.Equals("wpt") && !parent_element.Equals("trk"))) &&
			    (!element.Equals("desc") || d != 3 || (!parent_element.Equals("wpt") && !parent_element.Equals("trk"))) &&
			    (!element.Equals("url") || d != 3 || (!parent_element.Equals("wpt") && !parent_element.Equals("trk"))) &&
			    (!element.Equals("link") || d != 3 || (!parent_element.Equals("wpt") && !parent_element.Equals("trk"))) &&
			    (!element.Equals("type") || d != 3 || (!parent_element.Equals("wpt") && !parent_element.Equals("trk"))) && 
			    (!element.Equals("type") || d != 5 || !parent_element.Equals("trkpt")) && 
			    (!element.Equals("type") || !parent_element.Equals("link")) &&
			    (!element.Equals("name") || d != 5 || !parent_element.Equals("trkpt")) &&
			    (!element.Equals("desc") || d != 5 || !parent_element.Equals("trkpt")) &&
			    (!element.Equals("url") || d != 5 || !parent_element.Equals("trkpt")) &&
			    (!element.Equals("link") || d != 5 || !parent_element.Equals("trkpt")) &&
			    (!element.Equals("name") || d != 2 || !parent_element.Equals("gpx")) &&
			    (!element.Equals("desc") || d != 2 || !parent_element.Equals("gpx")) &&
			    (!element.Equals("url") || d != 2 || !parent_element.Equals("gpx")) &&
			    (!element.Equals("trkseg") || d != 3 || !parent_element.Equals("trk")) && (!element.Equals("trkpt") || d != 4 || !parent_element.Equals("trkseg")) &&
			    (!element.Equals(TRKPT_ELE_EXTRA_NAME) || d != 5 || !parent_element.Equals("trkpt")) &&
			    (!element.Equals("time") || d != 5 || !parent_element.Equals("trkpt")) &&
			    (!element.Equals("wpt") || d != 2 || !parent_element.Equals("gpx")) &&
			    (!element.Equals(TRKPT_ELE_EXTRA_NAME) || d != 3 || !parent_element.Equals("wpt")) &&
			    (!element.Equals("time") || d != 3 || !parent_element.Equals("wpt")) &&
			    (!element.Equals("time") || d != 2 || !parent_element.Equals("gpx")))
				throw new Exception("element <"+element+"> is at invalid level "+d+" as a child of {"+parent_element+"}");
			
			// Start-tag actions open the host objects and segment lists that the children and the
			// matching end tag use.
			if (element.Equals("trk") && parent_element.Equals("gpx"))
				currenttrack = app.CreateTrack();
			else if (element.Equals("wpt") && parent_element.Equals("gpx"))
				currentwaypoint = app.CreatePoint();
			else if (element.Equals("trkseg") && parent_element.Equals("trk"))
			{
				currentcontour_lat = new List<double>();
				currentcontour_lon = new List<double>();
				currentcontour_time = new List<DateTime>();
			}
			else if ((element.Equals("trkpt") && parent_element.Equals("trkseg")) ||
			    (element.Equals("wpt") && parent_element.Equals("gpx")))
				currentele = float.MinValue;
			
			float lat = -200; // -200 = not assigned yet (can't use null because lat is primitive float that can't have a null value)
			float lon = -200;
			string link = null;
			// lat and lon count only on wpt and trkpt, href only on link; other attributes are
			// ignored. Because parseAndCheckCoo rejects values below -90 or -180, the -200
			// sentinel can never be a parsed value.
			if (xsr.HasAttributes)
				while (xsr.MoveToNextAttribute())
				{
					string aname = xsr.LocalName;
					string value = xsr.Value;
					if (((element.Equals("wpt") && parent_element.Equals("gpx")) || (element.Equals("trkpt") && parent_element.Equals("trkseg"))))
					{
						if (aname.Equals("lat"))
							lat = (float)parseAndCheckCoo(value, true);
						else if (aname.Equals("lon"))
							lon = (float)parseAndCheckCoo(value, false);
					}
					else if (element.Equals("link") && aname.Equals("href"))
					{
						link = value;
					}
				}
			
			
			// These locals belong to this call only, so the text of a name element is held by the
			// call for that name element and reported at its end tag.
			string time = null;
			float eleval = float.MinValue;
			string name = null;
			string desc = null;
			string url = null;
			string type = null;
				
			XmlNodeType lastnt = XmlNodeType.None;
			// For an empty element fakeend skips the Read: the reader stays on the element or its
			// last attribute, and no end tag will come.
			while (fakeend || xsr.Read())
			{
				XmlNodeType nt = xsr.NodeType;
				// A new run of text clears name, desc and url; a text or CDATA node directly after
				// a Text node is appended instead of replacing the value.
				if (lastnt != XmlNodeType.Text && nt == XmlNodeType.Text)
				{
					name = null;
					desc = null;
					url = null;
				}
				if (fakeend)
				{
					fakeend = false;
					// Treat the empty element as already closed so the end-tag actions still run,
					// e.g. a self-closing trkpt with lat and lon attributes still adds its point.
					nt = XmlNodeType.EndElement;
				}
				if (nt == XmlNodeType.Element)
				{
					// Emptiness is read before the child's call moves the reader onto its
					// attributes.
					bool fake = xsr.IsEmptyElement;
					string element1 = xsr.LocalName;
					processElement(xsr, d+1, element1, element, false, fake);
				}
				if (nt == XmlNodeType.Text || nt == XmlNodeType.CDATA)
				{
					string value1 = xsr.Value;
					if (element.Equals("desc") && (parent_element.Equals("trk") || parent_element.Equals("wpt")))
						desc = (desc != null && lastnt == XmlNodeType.Text) ? desc + value1 : value1;
					else if (element.Equals("url") && (parent_element.Equals("trk") || parent_element.Equals("wpt")))
						url = (url != null && lastnt == XmlNodeType.Text) ? url + value1 : value1;
					else if (element.Equals("name") && (parent_element.Equals("trk") || parent_element.Equals("wpt")))
						name = (name != null && lastnt == XmlNodeType.Text) ? name + value1 : value1;
					else if (element.Equals(TRKPT_ELE_EXTRA_NAME) && (parent_element.Equals("trkpt") || parent_element.Equals("wpt")))
						eleval = float.Parse(value1);
					else if (element.Equals("time") && (parent_element.Equals("trkpt") || parent_element.Equals("wpt")))
						time = value1;
					else if (element.Equals("type") && (parent_element.Equals("trk") || parent_element.Equals("wpt")))
						type = (type != null && lastnt == XmlNodeType.Text) ? type + value1 : value1;
				}
				// The end tags of children were consumed by their own calls, so the end tag seen
				// here is this element's and every branch ends the call.
				if (nt == XmlNodeType.EndElement)
				{
					if (element.Equals("trkpt") && parent_element.Equals("trkseg"))
					{
						// A point missing either lat or lon is dropped silently; the time it added
						// (the only way the time list outgrows the lat list) is dropped with it, so
						// time index i keeps lining up with point i.
						if (lat != -200 && lon != -200)
						{
							currentcontour_lat.Add(lat);
							currentcontour_lon.Add(lon);
						}
						else if (currentcontour_time.Count > currentcontour_lat.Count)
							currentcontour_time.RemoveAt(currentcontour_time.Count - 1);
						return;
					}
					else if (element.Equals("trkseg") && parent_element.Equals("trk"))
					{
						// After the lists go to the host the references are dropped, so the next
						// trkseg starts with new lists.
						app.AddTrackSegment(currenttrack, currentcontour_lat, currentcontour_lon, currentcontour_time);
						currenttrack_num_contours++;
						currentcontour_lat = null;
						currentcontour_lon = null;
						currentcontour_time = null;
						return;
					}
					else if (element.Equals(TRKPT_ELE_EXTRA_NAME))
					{
						if (parent_element.Equals("wpt"))
						{
							// Stored as text; with the invariant culture set by LoadFile, 12.5
							// becomes "12.5".
							app.AddPointProperty(currentwaypoint, TRKPT_ELE_EXTRA_NAME, eleval.ToString());
							return;
						}
						else if (parent_element.Equals("trkpt"))
						{
							currentele = eleval;
							return;
						}
					}
					else if (element.Equals("name"))
					{
						if (parent_element.Equals("wpt"))
						{
							app.AddPointProperty(currentwaypoint, "name", name);
							return;
						}
						else if (parent_element.Equals("trk"))
						{
							app.AddTrackProperty(currenttrack, "name", name);
							return;
						}
					}
					else if (element.Equals("desc"))
					{
						if (parent_element.Equals("wpt"))
						{
							app.AddPointProperty(currentwaypoint, "desc", desc);
							return;
						}
						else if (parent_element.Equals("trk"))
						{
							app.AddTrackProperty(currenttrack, "desc", desc);
							return;
						}
					}
					else if (element.Equals("time"))
					{
						if (parent_element.Equals("wpt"))
						{
							// The raw time text is stored as a property and the parsed UTC value
							// is set separately.
							app.AddPointProperty(currentwaypoint, "time", time);
							
							// In Utc mode a value with an offset is converted to UTC; text that is
							// not an xs:dateTime throws and aborts the load.
							DateTime parsedtime = XmlConvert.ToDateTime(time, XmlDateTimeSerializationMode.Utc);
							app.AddPointProperty(currentwaypoint, parsedtime);

							return;
						}
						else if (parent_element.Equals("trkpt"))
						{
							currenttime = time;
							
							DateTime parsedtime = XmlConvert.ToDateTime(time, XmlDateTimeSerializationMode.Utc);
							
							// Example: points 0 and 1 had no time and point 2 has one. lat holds 2
							// entries because point 2 is added at its own trkpt end tag, so two
							// defaults are added and this time lands at index 2.
							while (currentcontour_time.Count < currentcontour_lat.Count)
								currentcontour_time.Add(default(DateTime));
							
							currentcontour_time.Add(parsedtime);

							return;
						}
						
					}
					else if (element.Equals("trk") && parent_element.Equals("gpx"))
					{
						// Only the reader's handle and segment count are reset; the host keeps the
						// track.
						if (currenttrack != null)
						{
							currenttrack = null;
							currenttrack_num_contours = 0;
							return;
						}
					}
					else if (element.Equals("wpt") && parent_element.Equals("gpx"))
					{
						// A waypoint lacking either coordinate still exists in the host, since
						// CreatePoint ran at its start, but gets no position.
						if (lat != -200 && lon != -200)
							app.SetPointPosition(currentwaypoint, lat, lon, default(DateTime));
						currentwaypoint = null;
						return;
					}
					else if (element.Equals("link"))
					{
						// link takes its value from the href attribute; a link without href
						// reports nothing.
						if (link != null)
						{
							if (parent_element.Equals("trk"))
								app.AddTrackProperty(currenttrack, "link", link);
							else if (parent_element.Equals("wpt"))
								app.AddPointProperty(currentwaypoint, "link", link);
							return;
						}
					}
					else if (element.Equals("url"))
					{
						if (url != null)
						{
							// Text of a url element is reported under the same "link" key as a
							// link href.
							if (parent_element.Equals("trk"))
								app.AddTrackProperty(currenttrack, "link", url);
							else if (parent_element.Equals("wpt"))
								app.AddPointProperty(currentwaypoint, "link", url);
							return;
						}
					}
					else if (element.Equals("type") && type != null)
					{
						if (parent_element.Equals("trk"))
						{
							app.AddTrackProperty(currenttrack, "gpx_type", type);
							return;
						}
						else if (parent_element.Equals("wpt"))
						{
							app.AddPointProperty(currentwaypoint, "gpx_type", type);
							return;
						}
					}
					// Any other end tag, such as gpx or a type with no text, just ends this call.
					return;
				}
				// Recorded after any recursion, so a child element breaks a text run.
				lastnt = nt;
			}
		}

		/// <summary>
		/// Parses with the current culture, which LoadFile makes invariant, so "47.25" reads as
		/// 47.25. Bounds are inclusive: 90 and -180 pass, while 90.1 throws and aborts the load.
		/// </summary>
		public static double parseAndCheckCoo(string coo, bool lat)
		{
			double coovalue = Double.Parse(coo);
			if (lat)
			{
				if (coovalue < -90 || coovalue > 90)
					throw new Exception("lat value must be between -90 and 90");
			}
			else
			{
				if (coovalue < -180 || coovalue > 180)
					throw new Exception("lon value must be between -180 and 180");
			}
			return coovalue;
		}

		public string LoadFile(string filename, TrackHostApp caller)
		{
			// Invariant culture makes float and double parsing expect "." decimals whatever the
			// user's locale; the saved culture is restored before returning.
			CultureInfo saved = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
			
			this.app = caller;
			string errortext = null;
			bool unitstarted = false;
			try
			{
				// FileShare.ReadWrite lets the file be read while another process has it open for
				// writing.
				using (Stream ist = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					app.StartUnit();
					// The flag tells the finally block whether an exception came between StartUnit
					// and EndUnit.
					unitstarted = true;
					read(ist);
					app.EndUnit(null);
					unitstarted = false;
					ist.Close();
				}
			}
			catch (Exception ex)
			{
				// Any failure, such as a misplaced element or a bad number, becomes the returned
				// text with its stack trace; a null return means success.
				errortext = ex.ToString();
			}
			finally
			{
				// Closes the unit only when the normal EndUnit was skipped, so each StartUnit gets
				// exactly one EndUnit.
				if (unitstarted)
					app.EndUnit(null);
			}
			app = null;
			
			Thread.CurrentThread.CurrentCulture = saved;
			
			return errortext;
		}

		public string LoadStream(Stream stream, TrackHostApp caller)
		{
			this.app = caller;
			// Unlike LoadFile, this reports failure by throwing rather than by returning error
			// text.
			throw new NotSupportedException("GpxReader: loading from a stream is not supported");
		}
	}
}
