/*
 * Stand-in for the Crestron host (the control system and its Device Drivers SDK), which no
 * registry serves: only what the project calls. The console prints to standard output, the
 * control system's console answers with CRESTRON_CONSOLE_REPLY, the MAC address is this
 * machine's, and an entity tells whoever plays the host that its definition changed. The empty
 * namespaces hold one internal marker each, so that the project's using lines resolve.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Crestron.SimplSharp
{
	public static class CrestronConsole
	{
		public static void PrintLine(string message)
		{
			Console.WriteLine(message);
		}

		/// <summary>
		/// The command cannot be read here; the reply is the environment's CRESTRON_CONSOLE_REPLY, and
		/// false with an empty reply when it is unset.
		/// </summary>
		public static bool SendControlSystemCommand(string command, ref string reply)
		{
			reply = Environment.GetEnvironmentVariable("CRESTRON_CONSOLE_REPLY") ?? string.Empty;
			return reply != string.Empty;
		}
	}

	public static class CrestronEthernetHelper
	{
		public enum ETHERNET_PARAMETER_TO_GET
		{
			GET_MAC_ADDRESS
		}

		/// <summary>
		/// The MAC address of this machine's adapter with that index, loopback left out, as
		/// colon-separated hex; empty if there is none.
		/// </summary>
		public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, int adapter)
		{
			byte[] mac = NetworkInterface.GetAllNetworkInterfaces()
				.Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
				.Select(n => n.GetPhysicalAddress().GetAddressBytes())
				.Where(b => b.Length > 0)
				.Skip(adapter).FirstOrDefault();
			return mac == null ? string.Empty : string.Join(":", mac.Select(b => b.ToString("x2")));
		}
	}
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
	public class BaseDriverEntity
	{
		public event EventHandler DefinitionChanged;

		public void RaiseDefinitionChangedEvent()
		{
			DefinitionChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}

namespace Crestron.DeviceDrivers.API { internal class Marker { } }
namespace Crestron.DeviceDrivers.EntityModel.Actions { internal class Marker { } }
namespace Crestron.DeviceDrivers.EntityModel.Data { internal class Marker { } }
namespace Crestron.DeviceDrivers.EntityModel.EntityGroups { internal class Marker { } }
namespace Crestron.DeviceDrivers.EntityModel.Resources.en_US { internal class Marker { } }
namespace Crestron.DeviceDrivers.SDK.Data { internal class Marker { } }
namespace Crestron.DeviceDrivers.SDK.EntityModel.Commands { internal class Marker { } }
namespace Crestron.DeviceDrivers.SDK.EntityModel.Context { internal class Marker { } }
namespace Crestron.DeviceDrivers.SDK.EntityModel.Templates { internal class Marker { } }
namespace Crestron.DeviceDrivers.SDK.EntityModel.UI { internal class Marker { } }
namespace Crestron.RAD.DeviceTypes.ListInterlock { internal class Marker { } }
namespace Crestron.RAD.DeviceTypes.System { internal class Marker { } }
