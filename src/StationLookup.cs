using System.Xml.Serialization;

namespace AlphaTrayPan
{
	/// <summary>
	/// The station lookup file: each station names the server and the primary area to use.
	/// </summary>
	public class StationLookup
	{
		[XmlElement("Station")]
		public StationLookupStation[] Stations = new StationLookupStation[0];

		/// <summary>
		/// The station with this id, or null when the lookup has none.
		/// </summary>
		public StationLookupStation GetStation(string stationId)
		{
			foreach (StationLookupStation station in Stations)
			{
				if (station.station_id == stationId)
					return station;
			}
			return null;
		}

		public bool Contains(string stationId)
		{
			return GetStation(stationId) != null;
		}
	}

	public class StationLookupStation
	{
		[XmlAttribute]
		public string station_id;
		[XmlAttribute]
		public string server_name;
		[XmlAttribute]
		public int primary_area;
	}
}
