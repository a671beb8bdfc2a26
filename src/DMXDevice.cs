using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace BraleLio
{
	/// <summary>
	/// This is a collection of classes for the DMX_Devices data.
	/// When a DMX channel is used as a Duration Control channel,
	/// SD will look up which DMX Device was selected in the DMX list,
	/// then use the code in this list to find what channels are for duration,
	/// and depending on the value sent to that channel (ratio) will set up SD
	/// to send to the duration column only.
	/// </summary>
	[Serializable]
	public class dmx_devicemap 
	{
		public string DeviceType = string.Empty;
		/// <summary>
		/// DurationChannel is NONE when the device type has no duration channel.
		/// </summary>
		public DMXSDColumns DurationChannel = DMXSDColumns.NONE;
		//<Channel, SDColumn>  Map between DMX Channels and SD Columns.
		public SerializableDictionary<int, DMXSDColumns> Map = new SerializableDictionary<int, DMXSDColumns>();

		/// <summary>
		/// Shared by all maps; changing it at run time affects every device type.
		/// </summary>
		public static int MaxChannel = 15;
		public dmx_devicemap()
		{
		}
	}

	public class DMXDevices
	{
		protected List<dmx_devicemap> DeviceMap = new List<dmx_devicemap>();
		protected FDUtilities utils;

		public DMXDevices(FDUtilities ut)
		{
			utils = ut;
		}


		public void Close()
		{
		}

		public List<dmx_devicemap> GetDeviceMap()
		{
			return DeviceMap;
		}

		/// <summary>
		/// Returns the first map whose DeviceType matches exactly (case-sensitive), or null when
		/// none does.
		/// </summary>
		public dmx_devicemap GetMap(string typename)
		{
			foreach(dmx_devicemap d in DeviceMap)
			{
				if (d.DeviceType == typename)
				{
					return d;
				}
			}
			return null;
		}
		public void ClearDMXMap()
		{
			DeviceMap.Clear();
		}

		public void RemoveMap(string typeName)
		{
			// Only the first matching map is removed; break is required because removing from a
			// List during foreach would throw on the next step.
			foreach (dmx_devicemap d in DeviceMap)
			{
				if (d.DeviceType == typeName)
				{
					DeviceMap.Remove(d);
					break;
				}
			}
		}

		public void AddMap(dmx_devicemap map)
		{
			// Contains uses reference equality here, so adding a different object with the same
			// DeviceType keeps both entries.
			if (DeviceMap.Contains(map))
			{
				DeviceMap.Remove(map);
			}
			DeviceMap.Add(map);
		}


		public void LoadFromDisk()
		{
			string dataPath = utils.AppDataPath + "\\dmx_devices.dmxd";

			DeviceMap = LoadFromDisk(dataPath) ?? DeviceMap;
		}

		/// <summary>
		/// Also replaces DeviceMap; a missing file gives an empty list, while a read failure
		/// returns null and leaves DeviceMap as it was before the call.
		/// </summary>
		public List<dmx_devicemap> LoadFromDisk(string path)
		{
			try
			{
				if (File.Exists(path))
				{
					DeviceMap = FDUtilities.ReadFromXmlFile<List<dmx_devicemap>>(path);
				}
				else
				{
					DeviceMap = new List<dmx_devicemap>();
				}
			}
			catch (Exception e)
			{
				utils.Log.Error("DMXDevices LoadFromDisk threw exception!", e);
				MessageBox.Show("There was a problem loading your dmx devices.\nException: " + e.ToString());
				return null;
			}
			return DeviceMap;
		}


		public bool SaveToDisk()
		{
			string dataPath = utils.AppDataPath + "\\dmx_devices.dmxd";
			return SaveToDisk(dataPath);
		}

		bool SaveToDisk(string path)
		{
			try
			{
				// The whole list is written to the file each time, rather than appended.
				FDUtilities.WriteToXmlFile<List<dmx_devicemap>>(path, DeviceMap, false);
				utils.Log.InfoFormat("Save dmx device data to {0}", path);
			}
			catch (Exception e)
			{
				utils.Log.Error("DMXDevices SaveToDisk threw exception!", e);
				MessageBox.Show("There was a problem saving your DMX Devices.\nException: " + e.ToString());
				return false;
			}
			return true;
		}

	}

	/// <summary>
	/// Column indexes of the DMX list view: channel in column 0, SD column in column 1.
	/// </summary>
	public struct DMXListCol
	{
		public static int Channel = 0;
		public static int SDCol = 1;
	}

}
