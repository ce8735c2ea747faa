/*
 * Provides a line-based TCP client that sends one command and collects its reply, an adapter that
 * exposes a relay device's battery level as owner properties and a low-battery change event, and a
 * controller that links or unlinks a relay-backed light on the platform. TcpLineClient's receive
 * callback splits incoming bytes into lines and wakes SendCommand, which waits on the same lock
 * until a reply, an error line, a disconnect or its deadline. BatteryLevelAdapter needs
 * RegisterBatteryProperties and SetupChangeEvent to run before RefreshBatteryState has anything to
 * update or raise. RelayLightController runs link, unlink and sync under one lock.
 */
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.API;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Crestron.DeviceDrivers.SDK.EntityModel.Commands;
using Crestron.DeviceDrivers.SDK.EntityModel.Templates;
using Crestron.DeviceDrivers.EntityModel.Data;
using System.Threading;
using Crestron.DeviceDrivers.SDK.EntityModel.Context;
using Crestron.DeviceDrivers.EntityModel.Resources.en_US;
using Crestron.DeviceDrivers.EntityModel.EntityGroups;
using Crestron.RAD.DeviceTypes.System;

namespace SOLNOTEC.SDK
{
	/// <summary>
	/// The NUT driver that the host creates: Start links a SOLNOTECNut to the server, and each
	/// sensor it adds is shown as a light on a platform of its own, kept in step on each update.
	/// Dispose ends the monitor and takes the lights off the host.
	/// </summary>
	public class CPLLCSDKNut : IDisposable
	{
		public Action<string> onConsole;
		public Action<string, Exception> onException;

		private readonly SOLNOTECNut _nut = new SOLNOTECNut();
		private readonly Dictionary<string, RelayLightController> _lights = new Dictionary<string, RelayLightController>();

		/// <summary>
		/// The platform of each sensor shown, by sensor ID.
		/// </summary>
		public readonly Dictionary<string, CPLLCSDKPlatformExtension> Platforms = new Dictionary<string, CPLLCSDKPlatformExtension>();

		public bool Start(string host, int port = 0, string upsName = "")
		{
			_nut.onException = onException;
			_nut.onError = message => onConsole?.Invoke("(nut) error " + message);
			_nut.onInvalidIP = () => onConsole?.Invoke("(nut) invalid address " + host);
			_nut.onAdd = add;
			_nut.onUpdate = update;
			_nut.setConsole(onConsole);
			return _nut.Link(host, port, upsName);
		}

		private void add(SOLNOTECBaseDevice device)
		{
			lock (_lights)
			{
				if (!(device is SOLNOTECRelayDevice relay) || _lights.ContainsKey(relay.ID)) { return; }
				CPLLCSDKPlatformExtension platform = new CPLLCSDKPlatformExtension();
				RelayLightController light = new RelayLightController(platform, relay);
				light.SetHandlers(onConsole, onException);
				Platforms[relay.ID] = platform;
				_lights[relay.ID] = light;
				light.SetActive(true);
			}
		}

		private void update(SOLNOTECBaseDevice device)
		{
			lock (_lights)
			{
				if (_lights.TryGetValue(device.ID, out RelayLightController light)) { light.Sync(); }
			}
		}

		public void Dispose()
		{
			_nut.Dispose();
			lock (_lights)
			{
				foreach (RelayLightController light in _lights.Values) { light.SetActive(false); light.Dispose(); }
				_lights.Clear();
			}
		}
	}
}

namespace SOLNOTEC.SDK.Platform
{
}

namespace SOLNOTEC.SDK.Device
{
}

namespace SOLNOTEC.Support
{
}

/// <summary>
/// Turns a byte stream into trimmed, non-empty lines and pairs each sent command with its reply;
/// the line queue, the partial-line buffer and the closed flag are guarded by sync, which is also
/// the monitor SendCommand waits on.
/// </summary>
internal sealed class TcpLineClient : IDisposable
{
	public Action<string> ConsoleSink;
	public Action<string, Exception> ExceptionSink;
	private SOLNOTECTcp tcp;
	private bool closed;
	/// <summary>
	/// Holds the text of the most recent error reply; SendCommand resets it to empty before each
	/// command, so it stays empty after a timeout or a normal reply.
	/// </summary>
	private string lastLine = string.Empty;
	private readonly object sync = new object();
	private readonly StringBuilder lineBuffer = new StringBuilder();
	private readonly Queue<string> lines = new Queue<string>();

	public string GetLastLine()
	{
		return lastLine;
	}

	private void SetLastLine(string value)
	{
		lastLine = value;
	}

	public bool IsConnected()
	{
		return tcp != null && tcp.isConnected;
	}

	public bool Connect(string host, int port, int timeoutSeconds)
	{
		ConsoleSink?.Invoke(string.Format(ResourceStrings.Get(-298937022), host, port));
		try
		{
			// Any previous link is torn down first so two sockets never feed the same buffers;
			// closed is reset afterwards so a new exchange is not ended at once.
			Disconnect();
			lock (sync)
			{
				closed = false;
			}
			// Automatic reconnect is off, so after a drop the caller must call Connect again; the
			// connect timeout is at least one second.
			tcp = new SOLNOTECTcp
			{
				onConsole = ConsoleSink,
				onException = ExceptionSink,
				onRx = OnReceive,
				onDisconnected = OnDisconnected,
				traceRx = false,
				autoReconnect = false,
				connectTimeout = Math.Max(1, timeoutSeconds)
			};
			if (tcp.Link(host, port, true) && tcp.isConnected)
			{
				return true;
			}
			// A link that fails or is not connected is torn down, leaving tcp null so IsConnected
			// returns false.
			Disconnect();
		}
		catch (Exception ex)
		{
			ExceptionSink?.Invoke(ResourceStrings.Get(-298937056), ex);
		}
		return false;
	}

	/// <summary>
	/// Returns null when not connected, when sending fails, on an error reply, on disconnect or on
	/// timeout. In single-line mode the first non-error line is the whole reply; in multi-line mode
	/// lines with one prefix are dropped and lines are collected until a line with the end prefix,
	/// which is not included.
	/// </summary>
	public List<string> SendCommand(string command, bool multiLine, int timeoutSeconds)
	{
		ConsoleSink?.Invoke(ResourceStrings.Get(-298937026) + command);
		try
		{
			if (tcp == null || !tcp.isConnected)
			{
				return null;
			}
			// Clearing the queue and buffer before sending keeps lines left from an earlier,
			// timed-out command from being read as this reply.
			lock (sync)
			{
				lines.Clear();
				lineBuffer.Clear();
				SetLastLine(string.Empty);
			}
			if (!tcp.TxSend(Encoding.ASCII.GetBytes(command + ResourceStrings.Get(-298937068))))
			{
				return null;
			}
			List<string> result = new List<string>();
			DateTime deadline = DateTime.UtcNow.AddSeconds(Math.Max(1, timeoutSeconds));
			lock (sync)
			{
				while (true)
				{
					while (lines.Count > 0)
					{
						string line = lines.Dequeue();
						// An error reply ends the exchange: the text after its first three
						// characters becomes the last line, or the prefix itself when nothing
						// follows, so a caller can tell an error from a timeout.
						if (line.StartsWith(ResourceStrings.Get(-298937060), StringComparison.Ordinal))
						{
							SetLastLine(line.Substring(3).Trim());
							if (GetLastLine() == string.Empty)
							{
								SetLastLine(ResourceStrings.Get(-298937060));
							}
							return null;
						}
						if (!multiLine)
						{
							result.Add(line);
							return result;
						}
						if (!line.StartsWith(ResourceStrings.Get(-298936858), StringComparison.Ordinal))
						{
							if (line.StartsWith(ResourceStrings.Get(-298936841), StringComparison.Ordinal))
							{
								return result;
							}
							result.Add(line);
						}
					}
					TimeSpan remaining = deadline - DateTime.UtcNow;
					if (closed || remaining <= TimeSpan.Zero)
					{
						return null;
					}
					// Monitor.Wait releases sync so OnReceive and OnDisconnected can enqueue and
					// pulse; the queue is checked again after every wake-up, and the remaining
					// time is recomputed each pass so early wake-ups never stretch the deadline.
					Monitor.Wait(sync, remaining);
				}
			}
		}
		catch (Exception ex)
		{
			ExceptionSink?.Invoke(ResourceStrings.Get(-298936890), ex);
		}
		return null;
	}

	public void Disconnect()
	{
		ConsoleSink?.Invoke(ResourceStrings.Get(-298936877));
		try
		{
			// Clearing tcp before unlinking makes SendCommand see no connection at once, and
			// onDisconnected is detached before unlinking so this link no longer reports to
			// OnDisconnected.
			SOLNOTECTcp link = tcp;
			tcp = null;
			if (link == null)
			{
				return;
			}
			link.onDisconnected = null;
			if (link.isConnected)
			{
				// The closing command is sent only while the link is still connected.
				link.TxSend(Encoding.ASCII.GetBytes(ResourceStrings.Get(-298936918)));
			}
			link.UnLink();
			link.Dispose();
		}
		catch (Exception ex)
		{
			ExceptionSink?.Invoke(ResourceStrings.Get(-298936877), ex);
		}
	}

	public void Dispose()
	{
		ConsoleSink?.Invoke(ResourceStrings.Get(-298936904));
		Disconnect();
	}

	/// <summary>
	/// Bytes up to a line feed form one line; carriage returns and zero bytes are dropped, each
	/// byte becomes one char, and blank lines are discarded. A partial line stays in lineBuffer
	/// across calls, so receiving "OK" and then "\r\n" yields one line "OK". Pulsing after every
	/// chunk wakes SendCommand even when no full line arrived; it then waits again.
	/// </summary>
	private void OnReceive(byte[] data)
	{
		try
		{
			lock (sync)
			{
				foreach (byte value in data)
				{
					if (value == 10)
					{
						string line = lineBuffer.ToString().Trim();
						lineBuffer.Clear();
						if (line != string.Empty)
						{
							ConsoleSink?.Invoke(ResourceStrings.Get(-298936943) + line + ResourceStrings.Get(-298937233));
							lines.Enqueue(line);
						}
					}
					else if (value != 0 && value != 13)
					{
						lineBuffer.Append((char)value);
					}
				}
				Monitor.PulseAll(sync);
			}
		}
		catch (Exception ex)
		{
			ExceptionSink?.Invoke(ResourceStrings.Get(-298937225), ex);
		}
	}

	/// <summary>
	/// Marks the link closed and wakes a waiting SendCommand so it returns null instead of running
	/// out its timeout.
	/// </summary>
	private void OnDisconnected()
	{
		ConsoleSink?.Invoke(ResourceStrings.Get(-298937271));
		lock (sync)
		{
			closed = true;
			Monitor.PulseAll(sync);
		}
	}

	/// <summary>
	/// Splits on unquoted spaces; double quotes group text and are removed, a backslash inside
	/// quotes takes the next character literally, and a quoted empty string still yields an
	/// argument. Example: a "b c" "" gives a, b c and an empty string, while runs of spaces add
	/// nothing.
	/// </summary>
	public static List<string> SplitArguments(string text)
	{
		List<string> result = new List<string>();
		StringBuilder current = new StringBuilder();
		bool quoted = false;
		bool hadQuote = false;
		for (int index = 0; index < text.Length; index++)
		{
			char ch = text[index];
			if (ch == '\\' && quoted && index + 1 < text.Length)
			{
				current.Append(text[++index]);
			}
			else if (ch == '"')
			{
				quoted = !quoted;
				hadQuote = true;
			}
			else if (ch == ' ' && !quoted)
			{
				if (hadQuote || current.Length > 0)
				{
					result.Add(current.ToString());
				}
				current.Clear();
				hadQuote = false;
			}
			else
			{
				current.Append(ch);
			}
		}
		if (hadQuote || current.Length > 0)
		{
			result.Add(current.ToString());
		}
		return result;
	}
}

/// <summary>
/// Mirrors the device battery level as a level property and a low flag property, with an optional
/// change event on the low flag; every step is skipped when the device has no battery level.
/// </summary>
internal sealed class BatteryLevelAdapter
{
	private Action<string> consoleSink;
	public Action<string, Exception> exceptionSink;
	private readonly ICPLLCOwner owner;
	private readonly SOLNOTECRelayDevice device;
	private SOLNOTECChangeEvent lowBatteryEvent;

	public BatteryLevelAdapter(ICPLLCOwner owner, SOLNOTECRelayDevice device)
	{
		this.owner = owner;
		this.device = device;
	}

	/// <summary>
	/// The sink is returned only while the owner is in testing mode; with no owner it is returned
	/// too, because the null check falls back to true.
	/// </summary>
	public Action<string> GetConsoleSink()
	{
		if (!(owner?.isTesting ?? true))
		{
			return null;
		}
		return consoleSink;
	}

	public void SetConsoleSink(Action<string> sink)
	{
		consoleSink = sink;
	}

	private bool HasBattery()
	{
		return device?.hasBatteryLevel ?? false;
	}

	/// <summary>
	/// Clamps to the range 0 to 100, so 130 gives 100 and -5 gives 0.
	/// </summary>
	private long GetClampedLevel()
	{
		return Math.Max(0L, Math.Min(100L, device.batteryLevel));
	}

	public string GetBatteryText()
	{
		GetConsoleSink()?.Invoke(string.Format(ResourceStrings.Get(-298923265), ResourceStrings.Get(-298923305), device?.Name, HasBattery()));
		if (!HasBattery())
		{
			return null;
		}
		// A level that has not been reported yet yields the unreported text instead of a number.
		return ResourceStrings.Get(-298923349) + (device.batteryLevelReported ? string.Format(ResourceStrings.Get(-298923389), GetClampedLevel()) : ResourceStrings.Get(-298923334));
	}

	public void RegisterBatteryProperties()
	{
		GetConsoleSink()?.Invoke(string.Format(ResourceStrings.Get(-298923370), ResourceStrings.Get(-298923305), device?.Name, HasBattery()));
		if (!HasBattery())
		{
			return;
		}
		try
		{
			// Each property is created only when absent, so a repeated call keeps the existing
			// property objects and their values.
			if (!owner.Properties.ContainsKey(ResourceStrings.Get(-298923651)))
			{
				owner.Properties[ResourceStrings.Get(-298923651)] = new SOLNOTECProperty<long>(owner, ResourceStrings.Get(-298923651), null, null, null, null, true, false, false, null, null, null, null, ResourceStrings.Get(-298923702)) { Value = GetClampedLevel() };
			}
			if (!owner.Properties.ContainsKey(ResourceStrings.Get(-298923738)))
			{
				owner.Properties[ResourceStrings.Get(-298923738)] = new SOLNOTECProperty<bool>(owner, ResourceStrings.Get(-298923738), null, null, null, null, true, false, false, null, null, null, null, ResourceStrings.Get(-298923727)) { Value = IsLow() };
			}
		}
		catch (Exception ex)
		{
			exceptionSink?.Invoke(ResourceStrings.Get(-298923762) + device?.Name + ResourceStrings.Get(-298921909), ex);
		}
	}

	public void SetupChangeEvent(bool enabled)
	{
		GetConsoleSink()?.Invoke(string.Format(ResourceStrings.Get(-298923549), ResourceStrings.Get(-298923305), device?.Name, HasBattery(), enabled));
		try
		{
			// Both registrations are removed first, so repeated calls or a call with enabled false
			// leave no stale event behind.
			SOLNOTECEvent.Remove(owner, ResourceStrings.Get(-298923574));
			SOLNOTECEvent.Remove(owner, ResourceStrings.Get(-298923611));
			lowBatteryEvent = null;
			if (!HasBattery() || !enabled)
			{
				return;
			}
			lowBatteryEvent = new SOLNOTECChangeEvent(owner, ResourceStrings.Get(-298923574), ResourceStrings.Get(-298923599), ResourceStrings.Get(-298923611), ResourceStrings.Get(-298923645));
			// The event receives the console sink directly, not the one gated by testing mode.
			lowBatteryEvent.onConsole = consoleSink;
			lowBatteryEvent.onException = exceptionSink;
		}
		catch (Exception ex)
		{
			exceptionSink?.Invoke(ResourceStrings.Get(-298923762) + device?.Name + ResourceStrings.Get(-298921965), ex);
		}
	}

	private bool IsLow()
	{
		// Low means a reported level of 15 or less after clamping: 15 is low and 16 is not, and an
		// unreported level is never low.
		return device.batteryLevelReported && !(GetClampedLevel() > 15L);
	}

	public void RefreshBatteryState(bool raiseEvent)
	{
		GetConsoleSink()?.Invoke(string.Format(ResourceStrings.Get(-298923618), ResourceStrings.Get(-298923305), device?.Name, HasBattery(), device?.batteryLevelReported, device?.batteryLevel, raiseEvent));
		// Without a reported level nothing is updated, so the properties keep their previous
		// values and no event is raised.
		if (!HasBattery() || !device.batteryLevelReported)
		{
			return;
		}
		try
		{
			UpdateProperty<long>(ResourceStrings.Get(-298923651), GetClampedLevel());
			UpdateProperty<bool>(ResourceStrings.Get(-298923738), IsLow());
			if (raiseEvent)
			{
				lowBatteryEvent?.Update(IsLow());
			}
		}
		catch (Exception ex)
		{
			exceptionSink?.Invoke(ResourceStrings.Get(-298923762) + device?.Name + ResourceStrings.Get(-298922978), ex);
		}
	}

	/// <summary>
	/// Keys that were never registered are ignored, and the value is assigned only when it differs.
	/// The cast needs the stored property to have the same type argument as T.
	/// </summary>
	private void UpdateProperty<T>(string key, T value)
	{
		GetConsoleSink()?.Invoke(string.Format(ResourceStrings.Get(-298923962), ResourceStrings.Get(-298923305), device?.Name, key, value));
		if (!owner.Properties.ContainsKey(key))
		{
			return;
		}
		SOLNOTECProperty<T> property = (SOLNOTECProperty<T>)owner.Properties[key];
		if (!EqualityComparer<T>.Default.Equals(property.Value, value))
		{
			property.Value = value;
		}
	}
}

internal sealed partial class RelayLightController : IDisposable
{
	private readonly CPLLCSDKPlatformExtension platform;
	private readonly SOLNOTECRelayAsLight relayLight;
	private readonly CPLLCSDKDeviceLight deviceLight;
	private bool linked;
	private readonly object gate = new object();

	/// <summary>
	/// The hasUi setting is saved and restored around constructing the device light, so that
	/// construction leaves the setting as it was.
	/// </summary>
	public RelayLightController(CPLLCSDKPlatformExtension platform, SOLNOTECRelayDevice relay)
	{
		this.platform = platform;
		relayLight = new SOLNOTECRelayAsLight(relay);
		bool hasUi = platform.Settings.hasUi;
		deviceLight = new CPLLCSDKDeviceLight(platform, relayLight);
		platform.Settings.hasUi = hasUi;
	}

	public bool IsLinked()
	{
		return linked;
	}

	private void SetLinked(bool value)
	{
		linked = value;
	}

	public void SetHandlers(Action<string> onConsole, Action<string, Exception> onException)
	{
		deviceLight.onConsole = onConsole;
		deviceLight.onException = onException;
	}

	/// <summary>
	/// Does nothing when already in the requested state. Linking syncs the relay state into the
	/// light before Link so the first published state is current. Unlinking removes one fixed
	/// property and every property and action the cached filters select, then raises the
	/// definition-changed event so the platform sees the reduced entity.
	/// </summary>
	public void SetActive(bool active)
	{
		lock (gate)
		{
			if (active == IsLinked())
			{
				return;
			}
			if (active)
			{
				relayLight.sync();
				deviceLight.Link();
				SetLinked(true);
				return;
			}
			SetLinked(false);
			platform.Properties.Remove(ResourceStrings.Get(-298925144));
			// Keys are copied with ToList before removal so the collection is not changed while
			// its keys are being enumerated; the filter delegate is created on first use and then
			// reused.
			foreach (string key in platform.Properties.Keys.Where(PredicateCache.propertyKeyFilter ?? (PredicateCache.propertyKeyFilter = PredicateCache.Instance.IsLightPropertyKey)).ToList())
			{
				platform.Properties.Remove(key);
			}
			foreach (string key in platform.Actions.Keys.Where(PredicateCache.actionKeyFilter ?? (PredicateCache.actionKeyFilter = PredicateCache.Instance.IsLightActionKey)).ToList())
			{
				platform.Actions.Remove(key);
			}
			platform.Entity.RaiseDefinitionChangedEvent();
		}
	}

	/// <summary>
	/// Pushes the relay state to the light only while linked; calls made while unlinked are
	/// ignored.
	/// </summary>
	public void Sync()
	{
		lock (gate)
		{
			if (!IsLinked())
			{
				return;
			}
			relayLight.sync();
			deviceLight.Update();
		}
	}

	public void Dispose()
	{
		deviceLight.Dispose();
	}

	private sealed partial class PredicateCache
	{
		public static Func<string, bool> propertyKeyFilter;
		public static Func<string, bool> actionKeyFilter;
		public static readonly PredicateCache Instance = new PredicateCache();

		public bool IsLightPropertyKey(string key)
		{
			return key.StartsWith(CPLLCSDKDeviceLight.cPrefix, StringComparison.Ordinal);
		}

		public bool IsLightActionKey(string key)
		{
			return IsLightPropertyKey(key);
		}
	}
}
