/*
 * Encodes SNMP GetRequest and GetResponse messages in BER and decodes incoming version 0 and 1
 * messages, including traps, into SnmpMessage objects. Encoding builds each tag-length-value from
 * the inside out: OIDs and integers first, then the variable bindings, the PDU and the outer
 * sequence. Decoding walks the same nesting with ReadTlv and ReadExpected, moving an offset
 * forward and throwing on any mismatch, which DecodeMessage turns into a log line and a null
 * result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace SOLNOTEC.BaseClass
{
	//  A device shown to the controller: identity, availability and a console callback.

	public class SOLNOTECBaseDevice
	{
		public Action<string> onConsole;

		public string ID { get; set; } = string.Empty;
		public string Name { get; set; } = string.Empty;
		public string Manufacturer { get; set; } = string.Empty;
		public bool isAvailable { get; set; }
	}

	//  TX means off and RXTX means on; a relay starts off.

	public enum SOLNOTECMoveState
	{
		TX,
		RXTX
	}

	//  A 1 bit device, with an optional battery level.

	public class SOLNOTECRelayDevice : SOLNOTECBaseDevice
	{
		public bool hasTransition { get; set; }
		public bool isReadOnly { get; set; }
		public bool isOn { get; set; }
		public SOLNOTECMoveState state { get; set; }
		public bool hasBatteryLevel { get; set; }
		public long batteryLevel { get; set; }
		public bool batteryLevelReported { get; set; }
	}

	//  A device reading temperature and humidity, each with its has-flag.

	public class SOLNOTECSensorDevice : SOLNOTECBaseDevice
	{
		public bool hasTemperature { get; set; }
		public double temperature { get; set; }
		public bool hasHumidity { get; set; }
		public double humidity { get; set; }
	}

	public class SOLNOTECWeatherAlert
	{
	}

	public enum SOLNOTECWeatherSensorKind
	{
	}

	//  A device that shows a list of buttons.

	public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
	{
	}

	//  A relay seen as a light: sync copies the relay's identity, availability and state.

	public class SOLNOTECRelayAsLight : SOLNOTECBaseDevice
	{
		private readonly SOLNOTECRelayDevice _relay;

		public SOLNOTECRelayAsLight(SOLNOTECRelayDevice relay)
		{
			_relay = relay;
		}

		public bool isOn { get; private set; }

		public void sync()
		{
			ID = _relay.ID;
			Name = _relay.Name;
			isAvailable = _relay.isAvailable;
			isOn = _relay.isOn;
		}
	}

	//  The controller side of a driver: its callbacks, address, link state and polling period.

	public class SOLNOTECBaseActions : IDisposable
	{
		public Action<string> onConsole;
		public Action<string, Exception> onException;
		public Action<SOLNOTECBaseDevice> onAdd;
		public Action<SOLNOTECBaseDevice> onUpdate;
		public Action<string> onError;
		public Action onInvalidIP;
		public Action onBegin;
		public Action onEnd;

		public string Address { get; set; } = string.Empty;
		public bool isLinked { get; set; }
		public bool isOnline { get; set; }
		public int pollingSeconds { get; set; } = 10;

		public virtual void Dispose()
		{
		}
	}
}

namespace SOLNOTEC.Support
{
	public enum SOLNOTECSnmpVersion
	{
		V1 = 0,
		V2c = 1
	}

	//  One variable binding: the OID, the BER type tag and the value's raw bytes.

	public class SOLNOTECSnmpValue
	{
		public SOLNOTECSnmpValue(string oid, byte type, byte[] raw)
		{
			Oid = oid;
			Type = type;
			Raw = raw;
		}

		public string Oid { get; private set; }
		public byte Type { get; private set; }
		public byte[] Raw { get; private set; }

		/// <summary>
		/// The value as text by its type: integer, octet string, OID, IP address and the unsigned
		/// counter, gauge and time ticks types; any other type as hex.
		/// </summary>
		public string asString
		{
			get
			{
				switch (Type)
				{
					case 2: return SnmpCodec.DecodeInteger(Raw).ToString();
					case 4: return Encoding.UTF8.GetString(Raw);
					case 6: return SnmpCodec.DecodeOid(Raw);
					case 64: return Raw.Length == 4 ? new IPAddress(Raw).ToString() : string.Empty;
					case 65: case 66: case 67: case 70: return SnmpCodec.DecodeUnsigned(Raw).ToString();
					default: return BitConverter.ToString(Raw);
				}
			}
		}
	}

	//  Calls onTimedout every period, one call at a time. Failed doubles the period up to
	//  backoffMaximum seconds, Succeeded restores it.

	public class SOLNOTECPolling : IDisposable
	{
		public Action<string> onConsole;
		public Action<string, Exception> onException;
		public Action onTimedout;
		public int backoffMaximum;
		/// <summary>
		/// A scheduling hint for the controller; off it the timer runs on the thread pool either way.
		/// </summary>
		public bool lowPriority = true;

		private readonly Timer _timer = new Timer { AutoReset = false };
		private readonly object _lock = new object();
		private int _seconds;
		private int _period;
		private bool _disposed;

		public void Start(int seconds)
		{
			onConsole?.Invoke("(polling) every " + seconds + "s");
			_seconds = _period = Math.Max(1, seconds);
			_timer.Elapsed += elapsed;
			schedule();
		}

		public void Failed()
		{
			lock (_lock) { _period = Math.Min(_period * 2, Math.Max(_seconds, backoffMaximum)); }
			onConsole?.Invoke("(polling) failed, next in " + _period + "s");
		}

		public void Succeeded()
		{
			lock (_lock) { _period = _seconds; }
		}

		private void elapsed(object sender, ElapsedEventArgs e)
		{
			try { onTimedout?.Invoke(); }
			catch (Exception ex) { onException?.Invoke("(polling) onTimedout", ex); }
			schedule();
		}

		private void schedule()
		{
			lock (_lock)
			{
				if (_disposed) { return; }
				_timer.Interval = _period * 1000.0;
				_timer.Start();
			}
		}

		public void Dispose()
		{
			lock (_lock) { _disposed = true; _timer.Dispose(); }
		}
	}

	//  A TCP client: Link connects within connectTimeout seconds, a reader thread hands each chunk
	//  to onRx, and onDisconnected reports a peer that closed.

	public class SOLNOTECTcp : IDisposable
	{
		public Action<string> onConsole;
		public Action<string, Exception> onException;
		public Action<byte[]> onRx;
		public Action onDisconnected;
		public bool traceRx;
		public bool autoReconnect;
		public int connectTimeout = 10;

		private TcpClient _client;
		private string _host;
		private int _port;
		private volatile bool _linked;
		private volatile bool _connected;

		public bool isConnected { get { return _connected; } }

		/// <summary>
		/// With wait the connection is made before returning and the result tells whether it was;
		/// without it the connect goes on in the background.
		/// </summary>
		public bool Link(string host, int port, bool wait)
		{
			_host = host;
			_port = port;
			_linked = true;
			if (!wait) { ThreadPool.QueueUserWorkItem(_ => connect()); return true; }
			return connect();
		}

		private bool connect()
		{
			TcpClient client = new TcpClient();
			try
			{
				if (!client.ConnectAsync(_host, _port).Wait(connectTimeout * 1000))
				{
					onConsole?.Invoke("(tcp) " + _host + ":" + _port + " timed out");
					client.Close();
					return false;
				}
			}
			catch (Exception ex)
			{
				onConsole?.Invoke("(tcp) " + _host + ":" + _port + " " + ex.GetBaseException().Message);
				client.Close();
				return false;
			}
			_client = client;
			_connected = true;
			new Thread(() => receive(client)) { IsBackground = true }.Start();
			return true;
		}

		private void receive(TcpClient client)
		{
			byte[] buffer = new byte[4096];
			try
			{
				NetworkStream stream = client.GetStream();
				int count;
				while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
				{
					byte[] data = new byte[count];
					Buffer.BlockCopy(buffer, 0, data, 0, count);
					if (traceRx) { onConsole?.Invoke("(tcp) rx " + Encoding.ASCII.GetString(data)); }
					onRx?.Invoke(data);
				}
			}
			catch (Exception ex) { if (_linked) { onConsole?.Invoke("(tcp) " + ex.GetBaseException().Message); } }
			if (!_linked || client != _client) { return; }
			_connected = false;
			onDisconnected?.Invoke();
			if (autoReconnect && _linked) { connect(); }
		}

		public bool TxSend(byte[] data)
		{
			try
			{
				if (!_connected) { return false; }
				_client.GetStream().Write(data, 0, data.Length);
				return true;
			}
			catch (Exception ex) { onException?.Invoke("(tcp) TxSend", ex); }
			return false;
		}

		public void UnLink()
		{
			_linked = false;
			_connected = false;
			_client?.Close();
			_client = null;
		}

		public void Dispose()
		{
			UnLink();
		}
	}
}

namespace SOLNOTEC.SDK
{
}

internal static partial class SnmpCodec
{
	public static string NormalizeOid(string oid)
	{
		// Null becomes empty and leading dots are removed, so ".1.3.6" gives "1.3.6".
		return (oid ?? string.Empty).Trim().TrimStart('.');
	}

	/// <summary>
	/// Each binding pairs an OID with a NULL value, and error status and index are always zero, as
	/// a GetRequest (tag 160) requires.
	/// </summary>
	public static byte[] EncodeRequest(int requestId, string community, List<string> oids, SOLNOTEC.Support.SOLNOTECSnmpVersion version)
	{
		MemoryStream bindings = new MemoryStream();
		foreach (string oid in oids)
		{
			WriteTlv(bindings, 48, Concat(new byte[][] { EncodeTlv(6, EncodeOid(oid)), EncodeTlv(5, new byte[0]) }));
		}
		byte[] pdu = Concat(new byte[][] { EncodeInteger(requestId), EncodeInteger(0), EncodeInteger(0), EncodeTlv(48, bindings.ToArray()) });
		return EncodeTlv(48, Concat(new byte[][] { EncodeInteger((int)version), EncodeTlv(4, Encoding.UTF8.GetBytes(community)), EncodeTlv(160, pdu) }));
	}

	/// <summary>
	/// Builds a GetResponse (tag 162) that writes each value back with its own type tag and raw
	/// bytes, reusing the received community bytes unchanged.
	/// </summary>
	public static byte[] EncodePdu(SnmpMessage message)
	{
		MemoryStream bindings = new MemoryStream();
		foreach (SOLNOTEC.Support.SOLNOTECSnmpValue value in message.Values)
		{
			WriteTlv(bindings, 48, Concat(new byte[][] { EncodeTlv(6, EncodeOid(value.Oid)), EncodeTlv(value.Type, value.Raw) }));
		}
		byte[] pdu = Concat(new byte[][] { EncodeInteger(message.RequestId), EncodeInteger(0), EncodeInteger(0), EncodeTlv(48, bindings.ToArray()) });
		return EncodeTlv(48, Concat(new byte[][] { EncodeInteger((int)message.Version), EncodeTlv(4, message.CommunityBytes), EncodeTlv(162, pdu) }));
	}

	public static SnmpMessage DecodeMessage(byte[] data, Action<string> log)
	{
		try
		{
			int offset = 0;
			byte[] body = ReadExpected(data, ref offset, 48);
			int position = 0;
			SnmpMessage message = new SnmpMessage();
			// Only versions 0 and 1 are accepted; any other version is logged and yields null.
			int version = (int)DecodeInteger(ReadExpected(body, ref position, 2));
			if (version != 0 && version != 1)
			{
				log?.Invoke(string.Format(ResourceStrings.Get(-298903499), version));
				return null;
			}
			message.Version = (SOLNOTEC.Support.SOLNOTECSnmpVersion)version;
			message.CommunityBytes = ReadExpected(body, ref position, 4);
			message.Community = Encoding.UTF8.GetString(message.CommunityBytes);
			byte pduType;
			byte[] pdu = ReadTlv(body, ref position, out pduType);
			int pduPosition = 0;
			message.PduType = pduType;
			// A v1 trap PDU (tag 164) carries the enterprise OID, agent address, generic and
			// specific trap numbers and a time stamp in place of request ID and error fields.
			if (pduType == 164)
			{
				string enterprise = DecodeOid(ReadExpected(pdu, ref pduPosition, 6));
				byte[] agent = ReadExpected(pdu, ref pduPosition, 64);
				int genericTrap = (int)DecodeInteger(ReadExpected(pdu, ref pduPosition, 2));
				int specificTrap = (int)DecodeInteger(ReadExpected(pdu, ref pduPosition, 2));
				ReadExpected(pdu, ref pduPosition, 67);
				// An agent address is kept only when it has exactly four bytes.
				message.AgentAddress = agent.Length == 4 ? new IPAddress(agent).ToString() : null;
				string trapId;
				// Generic traps 0 to 5 are numbered from one in the trap ID, so generic trap 2
				// formats as 3; type 6 combines the enterprise OID with the specific number, and
				// any other value falls back to the enterprise OID.
				if (genericTrap != 6)
				{
					if (genericTrap < 0 || genericTrap > 5)
					{
						trapId = enterprise ?? string.Empty;
					}
					else
					{
						trapId = string.Format(ResourceStrings.Get(-298903321), ResourceStrings.Get(-298903307), genericTrap + 1);
					}
				}
				else
				{
					trapId = string.Format(ResourceStrings.Get(-298903347), enterprise, specificTrap);
				}
				message.TrapId = trapId;
			}
			else
			{
				message.RequestId = (int)DecodeInteger(ReadExpected(pdu, ref pduPosition, 2));
				message.ErrorStatus = (int)DecodeInteger(ReadExpected(pdu, ref pduPosition, 2));
				message.ErrorIndex = (int)DecodeInteger(ReadExpected(pdu, ref pduPosition, 2));
			}
			byte[] bindings = ReadExpected(pdu, ref pduPosition, 48);
			int bindingPosition = 0;
			while (bindingPosition < bindings.Length)
			{
				byte[] binding = ReadExpected(bindings, ref bindingPosition, 48);
				byte[] source = binding;
				int sourcePosition = 0;
				if (binding.Length == 0)
				{
					source = bindings;
					sourcePosition = bindingPosition;
				}
				string oid = DecodeOid(ReadExpected(source, ref sourcePosition, 6));
				byte valueType;
				byte[] raw = ReadTlv(source, ref sourcePosition, out valueType);
				if (binding.Length == 0)
				{
					bindingPosition = sourcePosition;
				}
				message.Values.Add(new SOLNOTEC.Support.SOLNOTECSnmpValue(oid, valueType, raw));
			}
			// For v2 traps (tag 167) and informs (tag 166) the trap ID comes from the first
			// binding the cached filter selects, or stays null if none matches.
			if (pduType == 167 || pduType == 166)
			{
				SOLNOTEC.Support.SOLNOTECSnmpValue trapValue = message.Values.FirstOrDefault(LambdaCache.trapIdFilter ?? (LambdaCache.trapIdFilter = LambdaCache.Instance.IsTrapIdValue));
				message.TrapId = trapValue?.asString;
			}
			return message;
		}
		catch (Exception ex)
		{
			log?.Invoke(string.Format(ResourceStrings.Get(-298903331), data?.Length, ex.Message));
			return null;
		}
	}

	/// <summary>
	/// Reads one element and throws unless its tag matches, so any structural mismatch aborts
	/// decoding.
	/// </summary>
	private static byte[] ReadExpected(byte[] data, ref int offset, byte expectedTag)
	{
		byte tag;
		byte[] content = ReadTlv(data, ref offset, out tag);
		if (tag != expectedTag)
		{
			throw new InvalidDataException(string.Format(ResourceStrings.Get(-298903414), tag, expectedTag));
		}
		return content;
	}

	/// <summary>
	/// Short-form lengths below 128 are stored in one byte; long form gives the number of length
	/// bytes, 1 to 3, in the low bits. Example: 0x82 0x01 0x2C means a 300-byte value. The offset
	/// moves past the whole element.
	/// </summary>
	private static byte[] ReadTlv(byte[] data, ref int offset, out byte tag)
	{
		if (offset + 2 > data.Length)
		{
			throw new InvalidDataException(ResourceStrings.Get(-298903687));
		}
		tag = data[offset++];
		int length = data[offset++];
		if ((length & 128) != 0)
		{
			int count = length & 127;
			if (count < 1 || count > 3 || offset + count > data.Length)
			{
				throw new InvalidDataException(ResourceStrings.Get(-298903727));
			}
			length = 0;
			for (int index = 0; index < count; index++)
			{
				length = (length << 8) | data[offset++];
			}
		}
		if (offset + length > data.Length)
		{
			throw new InvalidDataException(ResourceStrings.Get(-298903774));
		}
		byte[] content = new byte[length];
		Buffer.BlockCopy(data, offset, content, 0, length);
		offset += length;
		return content;
	}

	public static long DecodeInteger(byte[] data)
	{
		if (data.Length == 0)
		{
			return 0L;
		}
		// Starting from -1 when the top bit is set sign-extends the value, so 0xFF gives -1 while
		// 0x00 0x80 gives 128; an empty value gives 0.
		long value = (data[0] & 128) != 0 ? -1 : 0;
		foreach (byte part in data)
		{
			value = (value << 8) + part;
		}
		return value;
	}

	/// <summary>
	/// Reads the bytes as an unsigned big-endian number with no sign extension.
	/// </summary>
	public static ulong DecodeUnsigned(byte[] data)
	{
		ulong value = 0ul;
		foreach (byte part in data)
		{
			value = (value << 8) + part;
		}
		return value;
	}

	public static string DecodeOid(byte[] data)
	{
		if (data.Length == 0)
		{
			return string.Empty;
		}
		List<string> parts = new List<string>();
		bool first = true;
		ulong value = 0ul;
		foreach (byte part in data)
		{
			// The bound is the largest value that can be shifted left by seven bits without losing
			// bits, so longer arcs are rejected instead of wrapping.
			if (value > 144115188075855871ul)
			{
				throw new InvalidDataException(ResourceStrings.Get(-298903806));
			}
			value = (value << 7) + (ulong)(part & 127);
			if ((part & 128) == 0)
			{
				if (first)
				{
					// The first subidentifier holds two arcs: 43 splits into 1 and 3, and any
					// value of 80 or more starts with 2, so 180 gives 2 and 100.
					ulong head = value < 40ul ? 0ul : value < 80ul ? 1ul : 2ul;
					parts.Add(string.Format(ResourceStrings.Get(-298934756), head));
					parts.Add(string.Format(ResourceStrings.Get(-298934756), value - head * 40ul));
					first = false;
				}
				else
				{
					parts.Add(string.Format(ResourceStrings.Get(-298934756), value));
				}
				value = 0ul;
			}
		}
		// A last byte with its continuation bit set means the final arc is incomplete.
		if ((data[data.Length - 1] & 128) != 0)
		{
			throw new InvalidDataException(ResourceStrings.Get(-298903782));
		}
		return string.Join(ResourceStrings.Get(-298847069), parts);
	}

	private static byte[] EncodeOid(string oid)
	{
		List<ulong> arcs = NormalizeOid(oid).Split('.').Select(LambdaCache.arcParser ?? (LambdaCache.arcParser = LambdaCache.Instance.ParseArc)).ToList();
		// Needs at least two arcs, a first arc of 0 to 2, and a second arc below 40 unless the
		// first is 2.
		if (arcs.Count < 2 || arcs[0] > 2ul || arcs[0] < 2ul && arcs[1] >= 40ul)
		{
			throw new ArgumentException(ResourceStrings.Get(-298849073) + oid + ResourceStrings.Get(-298903558));
		}
		List<byte> result = new List<byte>();
		arcs.Insert(0, arcs[0] * 40ul + arcs[1]);
		arcs.RemoveRange(1, 2);
		foreach (ulong arc in arcs)
		{
			// Each arc is written in base 128 with the high bit set on all bytes but the last, so
			// 300 becomes 82 2C.
			List<byte> encoded = new List<byte> { (byte)(arc & 127ul) };
			for (ulong rest = arc >> 7; rest > 0ul; rest >>= 7)
			{
				encoded.Insert(0, (byte)(128ul | rest & 127ul));
			}
			result.AddRange(encoded);
		}
		return result.ToArray();
	}

	private static byte[] EncodeInteger(int value)
	{
		List<byte> bytes = BitConverter.GetBytes(value).Reverse().ToList();
		// Big-endian bytes are trimmed while the leading byte only repeats the sign: 5 becomes 05,
		// 128 keeps 00 80, and -1 becomes FF.
		while (bytes.Count > 1 && (bytes[0] == 0 && (bytes[1] & 128) == 0 || bytes[0] == 255 && (bytes[1] & 128) != 0))
		{
			bytes.RemoveAt(0);
		}
		return EncodeTlv(2, bytes.ToArray());
	}

	private static byte[] EncodeTlv(byte tag, byte[] content)
	{
		MemoryStream stream = new MemoryStream();
		WriteTlv(stream, tag, content);
		return stream.ToArray();
	}

	private static void WriteTlv(MemoryStream stream, byte tag, byte[] content)
	{
		stream.WriteByte(tag);
		int length = content.Length;
		// Lengths below 128 take one byte, below 256 a 0x81 prefix plus one byte, and larger ones
		// a 0x82 prefix plus two bytes.
		if (length < 128)
		{
			stream.WriteByte((byte)length);
		}
		else if (length < 256)
		{
			stream.WriteByte(129);
			stream.WriteByte((byte)length);
		}
		else
		{
			stream.WriteByte(130);
			stream.WriteByte((byte)(length >> 8));
			stream.WriteByte((byte)length);
		}
		stream.Write(content, 0, content.Length);
	}

	private static byte[] Concat(byte[][] parts)
	{
		// Joins the parts in order into one array through a cached delegate that is created on
		// first use.
		return parts.SelectMany(LambdaCache.flattener ?? (LambdaCache.flattener = LambdaCache.Instance.Flatten)).ToArray();
	}

	private sealed partial class LambdaCache
	{
		public static Func<SOLNOTEC.Support.SOLNOTECSnmpValue, bool> trapIdFilter;
		public static Func<string, ulong> arcParser;
		public static Func<byte[], IEnumerable<byte>> flattener;
		public static readonly LambdaCache Instance = new LambdaCache();

		/// <summary>
		/// The binding that names a v2 trap is snmpTrapOID.0 (RFC 3416).
		/// </summary>
		public bool IsTrapIdValue(SOLNOTEC.Support.SOLNOTECSnmpValue value)
		{
			return NormalizeOid(value.Oid) == "1.3.6.1.6.3.1.1.4.1.0";
		}

		public ulong ParseArc(string arc)
		{
			return ulong.Parse(arc, System.Globalization.CultureInfo.InvariantCulture);
		}

		public IEnumerable<byte> Flatten(byte[] part)
		{
			return part;
		}
	}
}

/// <summary>
/// One decoded SNMP message; a v1 trap fills AgentAddress and TrapId in place of the request
/// fields.
/// </summary>
internal sealed class SnmpMessage
{
	public SOLNOTEC.Support.SOLNOTECSnmpVersion Version;
	public string Community;
	public byte[] CommunityBytes;
	public byte PduType;
	public string AgentAddress;
	public string TrapId;
	public int RequestId;
	public int ErrorStatus;
	public int ErrorIndex;
	public readonly List<SOLNOTEC.Support.SOLNOTECSnmpValue> Values = new List<SOLNOTEC.Support.SOLNOTECSnmpValue>();
}
