// Stand-in for the DLight lighting server and its COM proxy library DLightServerProxyLib: only
// the types and members that TrayPan calls. It sends nothing to any device: it keeps a small
// site (areas, channels, presets, clients, physical channels) in memory, read once per process
// from the XML file named by the environment variable DLIGHT_SITE, else from the site.xml beside
// this library, and answers from it. Each call that changes the site writes one line to
// standard error.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

namespace DLightServerProxyLib
{
	public delegate void _IDynetServerProxyEvents_PresetEventHandler(int Area, int Preset);
	public delegate void _IDynetServerProxyEvents_BackupDatabaseStartingEventHandler();
	public delegate void _IDynetServerProxyEvents_BackupDatabaseCompletedEventHandler();

	public enum eRecallType
	{
		eRecallType_Normal,
		eRecallType_Security,
		eRecallType_VacateOverride
	}

	public enum eRecallTypeTag
	{
		eRecallType_Normal,
		eRecallType_Security,
		eRecallType_VacateOverride
	}

	public struct PresetRecallParam
	{
		public int Preset;
		public int Fade;
		public int Delay;
	}

	public struct ChannelDescriptor_V2
	{
		public int DeviceCode;
		public int BoxNumber;
		public int ChannelNumber;
	}

	public interface ITrayPanProxy
	{
		void GetClientAreaInfo(string Cookie, int Flags, string ComputerName, ref int PrimaryArea, ref int SecondaryArea);
		int GetTraypanTimeout(string Cookie, int Flags);
		void SetClientState(string Cookie, int Flags, eRecallType RecallType, int Area, ref int Timeout);
		PresetRecallParam GetRecallPresetParam(string Cookie, int Flags, eRecallTypeTag RecallType, int Area);
		void SetRecallPresetParam(string Cookie, int Flags, eRecallTypeTag RecallType, int Area, PresetRecallParam Param);
		void GetClientRegisteredChannels(string Cookie, int Flags, string HostName, ref Array Channels);
	}

	public class DynetServerProxy : ITrayPanProxy
	{
		const int E_FAIL = unchecked((int)0x80004005);
		const int E_NOT_FOUND = unchecked((int)0x80040003);
		const int RPC_S_SERVER_UNAVAILABLE = unchecked((int)0x800706BA);
		const int NotInPreset = 255;

		private static string m_SitePath;
		private static XmlDocument m_Site;

		public event _IDynetServerProxyEvents_PresetEventHandler Preset;
		public event _IDynetServerProxyEvents_BackupDatabaseStartingEventHandler BackupDatabaseStarting;
		public event _IDynetServerProxyEvents_BackupDatabaseCompletedEventHandler BackupDatabaseCompleted;

		public DynetServerProxy()
		{
			string path = Environment.GetEnvironmentVariable("DLIGHT_SITE");
			if (string.IsNullOrEmpty(path))
				path = Path.Combine(Path.GetDirectoryName(typeof(DynetServerProxy).Assembly.Location), "site.xml");
			if (path == m_SitePath)
				return;
			try
			{
				XmlDocument site = new XmlDocument();
				site.Load(path);
				m_Site = site;
				m_SitePath = path;
			}
			catch (Exception e)
			{
				throw new COMException("Server not available: " + e.Message, RPC_S_SERVER_UNAVAILABLE);
			}
		}

		public string GetServerVersion()
		{
			return typeof(DynetServerProxy).Assembly.GetName().Version.ToString();
		}

		#region Areas, channels and presets

		public int GetUsedAreas(string Cookie, int Flags)
		{
			return m_Site.SelectNodes("/site/area").Count;
		}

		public int GetNextAreaIdx(string Cookie, int Flags, int Start)
		{
			int next = -1;
			foreach (XmlElement area in m_Site.SelectNodes("/site/area"))
			{
				int number = Int(area, "number");
				if (number >= Start && (next < 0 || number < next))
					next = number;
			}
			return next;
		}

		public string RequestAreaName(string Cookie, int Flags, int Area, int Join)
		{
			return FindArea(Area).GetAttribute("name");
		}

		public void SetAreaName(string Cookie, int Flags, int Area, int Join, ref string Name)
		{
			FindArea(Area).SetAttribute("name", Name);
			Console.Error.WriteLine("SetAreaName area={0} name={1}", Area, Name);
		}

		public int RequestCurrentPreset(string Cookie, int Flags, int Area, int Join)
		{
			return Int(FindArea(Area), "preset");
		}

		/// <summary>
		/// Makes the preset current and sets each channel's live level from it, leaving the
		/// channels that are not in the preset.
		/// </summary>
		public void RecallPreset(string Cookie, int Flags, int Preset, int Area, int Fade, int Join)
		{
			XmlElement area = FindArea(Area);
			int[] levels = Levels(area, FindPreset(area, Preset));
			XmlNodeList channels = area.SelectNodes("channel");
			for (int i = 0; i < levels.Length; i++)
			{
				if (levels[i] != NotInPreset)
					((XmlElement)channels[i]).SetAttribute("level", levels[i].ToString());
			}
			area.SetAttribute("preset", Preset.ToString());
			Console.Error.WriteLine("RecallPreset area={0} preset={1} fade={2}", Area, Preset, Fade);
			if (this.Preset != null)
				this.Preset(Area, Preset);
		}

		public void GetPresetTableDim(string Cookie, int Flags, int Area, ref int MinChannel, ref int MaxChannel, ref int MinGroup, ref int MaxGroup)
		{
			XmlNodeList channels = FindArea(Area).SelectNodes("channel");
			MinChannel = channels.Count > 0 ? Int((XmlElement)channels[0], "number") : 0;
			MaxChannel = channels.Count > 0 ? Int((XmlElement)channels[channels.Count - 1], "number") : -1;
			MinGroup = 0;
			MaxGroup = 0;
		}

		public string RequestChannelName(string Cookie, int Flags, int Channel, int Area, int Join)
		{
			return FindChannel(FindArea(Area), Channel).GetAttribute("name");
		}

		public void SetChannelLevel(string Cookie, int Flags, int Channel, int Area, int Join, int Fade, int Level)
		{
			FindChannel(FindArea(Area), Channel).SetAttribute("level", Level.ToString());
			Console.Error.WriteLine("SetChannelLevel area={0} channel={1} fade={2} level={3}", Area, Channel, Fade, Level);
		}

		public int RequestPresetLevel(string Cookie, int Flags, int Preset, int Channel, int Area, int Join)
		{
			XmlElement area = FindArea(Area);
			return Levels(area, FindPreset(area, Preset))[ChannelIndex(area, Channel)];
		}

		public void SetPresetLevel(string Cookie, int Flags, int Preset, int Channel, int Area, int Join, int Level)
		{
			XmlElement area = FindArea(Area);
			XmlElement preset = FindPreset(area, Preset);
			int[] levels = Levels(area, preset);
			levels[ChannelIndex(area, Channel)] = Level;
			preset.SetAttribute("levels", string.Join(" ", Array.ConvertAll(levels, level => level.ToString())));
			Console.Error.WriteLine("SetPresetLevel area={0} preset={1} channel={2} level={3}", Area, Preset, Channel, Level);
		}

		public object GetUsedPresets(string Cookie, int Flags, int Area, int Join)
		{
			XmlNodeList presets = Find(m_Site, "/site/area[@number=" + Area + "]", E_NOT_FOUND).SelectNodes("preset");
			int[] numbers = new int[presets.Count];
			for (int i = 0; i < numbers.Length; i++)
				numbers[i] = Int((XmlElement)presets[i], "number");
			return numbers;
		}

		public string RequestPresetName(string Cookie, int Flags, int Preset, int Area, int Join)
		{
			return FindPreset(FindArea(Area), Preset).GetAttribute("name");
		}

		public void SetPresetName(string Cookie, int Flags, int Preset, int Area, int Join, ref string Name)
		{
			FindPreset(FindArea(Area), Preset).SetAttribute("name", Name);
			Console.Error.WriteLine("SetPresetName area={0} preset={1} name={2}", Area, Preset, Name);
		}

		#endregion

		#region Clients

		public void GetClientAreaInfo(string Cookie, int Flags, string ComputerName, ref int PrimaryArea, ref int SecondaryArea)
		{
			XmlElement client = FindClient(ComputerName);
			if (client == null)
				throw new COMException("No client entry for " + ComputerName, E_NOT_FOUND);
			PrimaryArea = Int(client, "primary");
			SecondaryArea = Int(client, "secondary");
		}

		public int GetTraypanTimeout(string Cookie, int Flags)
		{
			return Int(m_Site.DocumentElement, "timeout");
		}

		/// <summary>
		/// Recalls the area's preset for the recall type, with its fade, and hands back the
		/// TrayPan timeout.
		/// </summary>
		public void SetClientState(string Cookie, int Flags, eRecallType RecallType, int Area, ref int Timeout)
		{
			PresetRecallParam param = GetRecallPresetParam(Cookie, Flags, (eRecallTypeTag)RecallType, Area);
			Timeout = GetTraypanTimeout(Cookie, Flags);
			Console.Error.WriteLine("SetClientState type={0} area={1} preset={2}", RecallType, Area, param.Preset);
			RecallPreset(Cookie, Flags, param.Preset, Area, param.Fade, NotInPreset);
		}

		/// <summary>
		/// A recall type that the site does not name for the area gives zeros.
		/// </summary>
		public PresetRecallParam GetRecallPresetParam(string Cookie, int Flags, eRecallTypeTag RecallType, int Area)
		{
			PresetRecallParam param = new PresetRecallParam();
			XmlElement recall = (XmlElement)FindArea(Area).SelectSingleNode("recall[@type='" + RecallName(RecallType) + "']");
			if (recall != null)
			{
				param.Preset = Int(recall, "preset");
				param.Fade = Int(recall, "fade");
				param.Delay = Int(recall, "delay");
			}
			return param;
		}

		public void SetRecallPresetParam(string Cookie, int Flags, eRecallTypeTag RecallType, int Area, PresetRecallParam Param)
		{
			XmlElement area = FindArea(Area);
			XmlElement recall = (XmlElement)area.SelectSingleNode("recall[@type='" + RecallName(RecallType) + "']");
			if (recall == null)
			{
				recall = (XmlElement)area.AppendChild(m_Site.CreateElement("recall"));
				recall.SetAttribute("type", RecallName(RecallType));
			}
			recall.SetAttribute("preset", Param.Preset.ToString());
			recall.SetAttribute("fade", Param.Fade.ToString());
			recall.SetAttribute("delay", Param.Delay.ToString());
			Console.Error.WriteLine("SetRecallPresetParam type={0} area={1} preset={2} fade={3} delay={4}", RecallType, Area, Param.Preset, Param.Fade, Param.Delay);
		}

		#endregion

		#region Physical channels

		/// <summary>
		/// A computer without a client entry has no registered channels.
		/// </summary>
		public void GetClientRegisteredChannels(string Cookie, int Flags, string HostName, ref Array Channels)
		{
			XmlElement client = FindClient(HostName);
			XmlNodeList physical = client == null ? m_Site.CreateElement("none").ChildNodes : client.SelectNodes("physical");
			ChannelDescriptor_V2[] descriptors = new ChannelDescriptor_V2[physical.Count];
			for (int i = 0; i < descriptors.Length; i++)
			{
				XmlElement ch = (XmlElement)physical[i];
				descriptors[i].DeviceCode = Int(ch, "device");
				descriptors[i].BoxNumber = Int(ch, "box");
				descriptors[i].ChannelNumber = Int(ch, "channel");
			}
			Channels = descriptors;
		}

		// The level, name and set-level calls take the channel zero-based.
		public int RequestPhysicalChannelLevel(string Cookie, int Flags, int DeviceCode, int BoxNumber, int Channel, ref int TargetLevel)
		{
			TargetLevel = Int(FindPhysical(DeviceCode, BoxNumber, Channel + 1), "level");
			return TargetLevel;
		}

		public string RequestPhysicalChannelName(string Cookie, int Flags, int DeviceCode, int BoxNumber, int Channel)
		{
			return FindPhysical(DeviceCode, BoxNumber, Channel + 1).GetAttribute("name");
		}

		public void SetPhysicalChannelLevel(string Cookie, int Flags, int DeviceCode, int BoxNumber, int Channel, int Fade, int Level)
		{
			FindPhysical(DeviceCode, BoxNumber, Channel + 1).SetAttribute("level", Level.ToString());
			Console.Error.WriteLine("SetPhysicalChannelLevel device={0} box={1} channel={2} fade={3} level={4}", DeviceCode, BoxNumber, Channel, Fade, Level);
		}

		// The logical lookups take the channel one-based, as a range, and answer with the number
		// as the code of a single character; the logical channel is given zero-based.
		public string RequestLogicalArea(string Cookie, int Flags, int DeviceCode, int BoxNumber, int FirstChannel, int LastChannel)
		{
			return ((char)Int(FindPhysical(DeviceCode, BoxNumber, FirstChannel), "area")).ToString();
		}

		public string RequestLogicalChNumber(string Cookie, int Flags, int DeviceCode, int BoxNumber, int FirstChannel, int LastChannel)
		{
			return ((char)(Int(FindPhysical(DeviceCode, BoxNumber, FirstChannel), "logical") - 1)).ToString();
		}

		public void EnableMotionByChannel(string Cookie, int Flags, int Area, int Channel, int Enable)
		{
			FindChannel(FindArea(Area), Channel).SetAttribute("motion", Enable.ToString());
			Console.Error.WriteLine("EnableMotionByChannel area={0} channel={1} enable={2}", Area, Channel, Enable);
		}

		public void EnablePEByChannel(string Cookie, int Flags, int Area, int Channel, int Enable)
		{
			FindChannel(FindArea(Area), Channel).SetAttribute("pe", Enable.ToString());
			Console.Error.WriteLine("EnablePEByChannel area={0} channel={1} enable={2}", Area, Channel, Enable);
		}

		#endregion

		#region The site

		private static XmlElement Find(XmlNode Context, string XPath, int ErrorCode)
		{
			XmlElement element = (XmlElement)Context.SelectSingleNode(XPath);
			if (element == null)
				throw new COMException("Not in the site: " + XPath, ErrorCode);
			return element;
		}

		private static XmlElement FindArea(int Area)
		{
			return Find(m_Site, "/site/area[@number=" + Area + "]", E_FAIL);
		}

		private static XmlElement FindPreset(XmlElement Area, int Preset)
		{
			return Find(Area, "preset[@number=" + Preset + "]", E_FAIL);
		}

		private static XmlElement FindChannel(XmlElement Area, int Channel)
		{
			return (XmlElement)Area.SelectNodes("channel")[ChannelIndex(Area, Channel)];
		}

		private static XmlElement FindPhysical(int DeviceCode, int BoxNumber, int Channel)
		{
			return Find(m_Site, "/site/client/physical[@device=" + DeviceCode + " and @box=" + BoxNumber + " and @channel=" + Channel + "]", E_FAIL);
		}

		/// <summary>
		/// The client entry named for the computer, else the one with no name, else null.
		/// </summary>
		private static XmlElement FindClient(string ComputerName)
		{
			XmlElement anyComputer = null;
			foreach (XmlElement client in m_Site.SelectNodes("/site/client"))
			{
				string name = client.GetAttribute("name");
				if (string.Equals(name, ComputerName, StringComparison.OrdinalIgnoreCase))
					return client;
				if (name == "" && anyComputer == null)
					anyComputer = client;
			}
			return anyComputer;
		}

		/// <summary>
		/// The position of the channel among the area's channels, which is also its position in
		/// the levels of each preset.
		/// </summary>
		private static int ChannelIndex(XmlElement Area, int Channel)
		{
			XmlNodeList channels = Area.SelectNodes("channel");
			for (int i = 0; i < channels.Count; i++)
			{
				if (Int((XmlElement)channels[i], "number") == Channel)
					return i;
			}
			throw new COMException("No channel " + Channel, E_FAIL);
		}

		/// <summary>
		/// A preset's levels, one per channel of the area; a channel the preset leaves out reads
		/// as not in the preset.
		/// </summary>
		private static int[] Levels(XmlElement Area, XmlElement Preset)
		{
			string[] text = Preset.GetAttribute("levels").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			int[] levels = new int[Area.SelectNodes("channel").Count];
			for (int i = 0; i < levels.Length; i++)
				levels[i] = i < text.Length ? int.Parse(text[i]) : NotInPreset;
			return levels;
		}

		private static string RecallName(eRecallTypeTag RecallType)
		{
			return RecallType.ToString().Substring("eRecallType_".Length);
		}

		private static int Int(XmlElement Element, string Name)
		{
			string value = Element.GetAttribute(Name);
			return value == "" ? 0 : int.Parse(value);
		}

		#endregion
	}
}
