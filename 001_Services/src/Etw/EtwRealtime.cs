/*
 * Runs a named real-time ETW session and hands each event to one subscriber as an EtwEvent. The
 * calls go in order: Start creates the session after stopping a leftover one of the same name,
 * Enable attaches providers, and Listen opens the session for reading and runs the blocking
 * ProcessTrace on a background thread, whose callback OnRecord decodes each raw record. Dispose
 * stops the session by name, which is what ends ProcessTrace, then closes the trace within a
 * bounded wait.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace Services.Etw
{
	/// <summary>A decoded event. The record it came out of is gone once the callback has returned,
	/// so what the subscriber needs is read from the raw data while it is there.</summary>
	public struct EtwEvent
	{
		public Guid Provider;
		public ushort Id;
		public byte Version;         // a provider is free to change a payload and say so here
		public byte Opcode;
		public int ProcessId;
		public int ThreadId;
		/// <summary>
		/// The session is created with the QPC clock, so this counts performance-counter ticks.
		/// </summary>
		public long TimeStamp;
		/// <summary>
		/// Points into the record's buffer and can be read only inside the subscriber's callback.
		/// </summary>
		public IntPtr UserData;
		public int UserDataLength;
		public int PointerSize;     // 4 or 8: the pointer size of the process that recorded the event

		public int ReadInt32(int offset)
		{
			// A read past the end returns 0 rather than throwing, so a zero can also mean the
			// payload was too short; offsets are in bytes.
			if (offset + 4 > UserDataLength) return 0;
			return Marshal.ReadInt32(UserData, offset);
		}

		public ushort ReadUInt16(int offset)
		{
			if (offset + 2 > UserDataLength) return 0;
			return (ushort)Marshal.ReadInt16(UserData, offset);
		}

		public long ReadInt64(int offset)
		{
			if (offset + 8 > UserDataLength) return 0;
			return Marshal.ReadInt64(UserData, offset);
		}

		/// <summary>The string a payload ends with, found by working back from the end, no further
		/// back than minOffset.</summary>
		public string TrailingUnicodeString(int minOffset)
		{
			if (UserData == IntPtr.Zero || UserDataLength < minOffset + 2) return null;
			// First skip trailing null characters back from the end, two bytes at a time, never
			// below minOffset.
			int end = UserDataLength;
			while (end - 2 >= minOffset && Marshal.ReadInt16(UserData, end - 2) == 0) end -= 2;
			// Then walk back over the string to the null before it or to minOffset: a 10-byte
			// payload of units X, 0, 'a', 'b', 0 with minOffset 0 gives end 8, start 4 and "ab".
			int start = end;
			while (start - 2 >= minOffset && Marshal.ReadInt16(UserData, start - 2) != 0) start -= 2;
			// Nothing but nulls between minOffset and the end gives null.
			if (end <= start) return null;
			return Marshal.PtrToStringUni(UserData + start, (end - start) / 2);
		}

		/// <summary>The null-terminated UTF-16 string held in the payload at a fixed offset, bounded by
		/// the payload's length.</summary>
		public string UnicodeStringAt(int offset)
		{
			if (UserData == IntPtr.Zero || offset < 0 || offset + 2 > UserDataLength) return null;
			// Without a terminator the string runs to the payload's end, and an odd trailing byte
			// is dropped by the division below.
			int end = offset;
			while (end + 2 <= UserDataLength && Marshal.ReadInt16(UserData, end) != 0) end += 2;
			return Marshal.PtrToStringUni(UserData + offset, (end - offset) / 2);
		}
	}

	/// <summary>A real-time ETW session. One session serves many providers: each is switched on
	/// separately, and events from all of them come to one callback, told apart by their provider.</summary>
	public sealed class EtwRealtime : IDisposable
	{
		public string Name { get; }
		/// <summary>
		/// Counts every delivered record, including ones that fail to decode, and is read
		/// atomically because the listener thread increments it.
		/// </summary>
		public long EventCount => Interlocked.Read(ref _events);
		public bool Running { get; private set; }
		public string LastError { get; private set; }

		/// <summary>
		/// Comes from StartTrace and is used by Enable; stopping goes by name, not by this handle.
		/// </summary>
		private ulong _session;
		/// <summary>
		/// Consumer handle from OpenTrace; it is INVALID whenever no trace is open, and Dispose
		/// resets it before closing.
		/// </summary>
		private ulong _trace = INVALID;
		private Thread _thread;
		private Action<EtwEvent> _onEvent;
		private EventRecordCallback _callback;        // held, or it is collected while ETW holds the pointer
		private long _events;
		private readonly List<Guid> _enabled = new List<Guid>();

		private const ulong INVALID = 0xFFFFFFFFFFFFFFFF;
		private const ulong INVALID32 = 0xFFFFFFFF;   // what an invalid handle looks like once widened

		public EtwRealtime(string name) { Name = name; }

		public bool Start()
		{
			StopByName(Name);                         // a leftover session would refuse to start
			int size;
			var props = Props(Name, out size);
			try
			{
				// On failure LastError carries the Win32 code and no session exists, so Enable and
				// Listen have nothing to act on.
				int r = StartTrace(out _session, Name, props);
				if (r != 0) { LastError = "StartTrace " + r; return false; }
				return true;
			}
			finally { Marshal.FreeHGlobal(props); }
		}

		public bool Enable(Guid provider, byte level, ulong anyKeyword)
		{
			// Needs the handle from a successful Start: level caps verbosity and anyKeyword
			// selects events having any of its bits, while the all-keyword mask and the timeout
			// stay 0.
			int r = EnableTraceEx2(_session, ref provider, CONTROLCODE_ENABLE_PROVIDER, level, anyKeyword, 0, 0, IntPtr.Zero);
			if (r != 0) { LastError = "EnableTraceEx2 " + provider + " " + r; return false; }
			_enabled.Add(provider);
			return true;
		}

		public bool Listen(Action<EtwEvent> onEvent)
		{
			// Set before the trace opens so that OnRecord has its subscriber from the first event.
			_onEvent = onEvent;
			_callback = OnRecord;
			var log = new EVENT_TRACE_LOGFILE
			{
				LoggerName = Name,
				ProcessTraceMode = PROCESS_TRACE_MODE_REAL_TIME | PROCESS_TRACE_MODE_EVENT_RECORD,
				EventRecordCallback = _callback,
			};
			_trace = OpenTrace(ref log);
			if (_trace == INVALID || _trace == INVALID32)
			{
				// GetLastWin32Error is meaningful here because OpenTrace is imported with
				// SetLastError.
				LastError = "OpenTrace " + Marshal.GetLastWin32Error();
				return false;
			}
			// Set before the thread starts so a caller checking right after Listen sees true; the
			// thread clears it once ProcessTrace returns for any reason.
			Running = true;
			_thread = new Thread(() =>
			{
				try
				{
					// This blocks until the session is stopped — on its own thread, deliberately.
					ProcessTrace(new[] { _trace }, 1, IntPtr.Zero, IntPtr.Zero);
				}
				catch (Exception ex) { LastError = ex.Message; }
				Running = false;
			})
			{ IsBackground = true, Name = Name };
			_thread.Start();
			return true;
		}

		private void OnRecord(IntPtr r)
		{
			try
			{
				Interlocked.Increment(ref _events);
				ushort flags = (ushort)Marshal.ReadInt16(r, EVENT_RECORD_FLAGS);
				// The pointer size of the recording process comes from the header flags: bit 0x20
				// gives 4, bit 0x40 gives 8, and with neither this process's own size is assumed.
				int ptr = (flags & 0x0020) != 0 ? 4 : (flags & 0x0040) != 0 ? 8 : IntPtr.Size;
				// Fields come from fixed byte offsets into the record header. UserDataLength
				// passes through ushort so that 0xFFFF, read as -1, becomes 65535, and UserData
				// sits one pointer past ExtendedData, at 96 in a 64-bit process and 92 in a 32-bit
				// one.
				var ev = new EtwEvent
				{
					ThreadId = Marshal.ReadInt32(r, 8),
					ProcessId = Marshal.ReadInt32(r, 12),
					TimeStamp = Marshal.ReadInt64(r, 16),
					Provider = ReadGuid(r, 24),
					Id = (ushort)Marshal.ReadInt16(r, 40),
					Version = Marshal.ReadByte(r, 42),
					Opcode = Marshal.ReadByte(r, 45),
					UserDataLength = (ushort)Marshal.ReadInt16(r, EVENT_RECORD_USER_DATA_LENGTH),
					UserData = Marshal.ReadIntPtr(r, EVENT_RECORD_EXTENDED_DATA + IntPtr.Size),
					PointerSize = ptr,
				};
				// The subscriber runs on the listener thread inside the ETW callback; anything it
				// throws is caught below and that event is dropped.
				_onEvent?.Invoke(ev);
			}
			catch (Exception) { /* one malformed event is not the session */ }
		}

		private static Guid ReadGuid(IntPtr p, int offset)
		{
			// Guid(byte[]) reads the first three fields little-endian, matching the in-memory GUID
			// layout on Windows.
			var b = new byte[16];
			Marshal.Copy(p + offset, b, 0, 16);
			return new Guid(b);
		}

		// ---- teardown -----------------------------------------------------
		// The listener thread is inside ProcessTrace, which returns only when the session is stopped,
		// and CloseTrace can block against the callback making its last delivery. So the stop and the
		// close run on a task, waited on for a bounded time.
		public void Dispose()
		{
			// The field is cleared first so a second Dispose finds nothing to close, and the task
			// works on the copy.
			ulong trace = _trace; _trace = INVALID;
			var stopping = System.Threading.Tasks.Task.Run(() =>
			{
				StopByName(Name);                    // this is what lets ProcessTrace return
				try { if (trace != INVALID && trace != INVALID32) CloseTrace(trace); } catch (Exception) { }
			});
			// After four seconds Dispose returns even if the stop or close is still blocked, and
			// errors from the task are swallowed.
			try { stopping.Wait(TimeSpan.FromSeconds(4)); } catch (Exception) { }
			Running = false;                          // the THREAD may outlive this, and that is all right
		}

		/// <summary>Stop a session by NAME — which works even when it is not ours, and scavenges one left
		/// behind by a crash: a real-time one survives its owner, holding its kernel buffers.</summary>
		public static void StopByName(string name)
		{
			// Null, empty or unprefixed names return without a call, so Start never clears a
			// leftover session whose name lacks the prefix.
			if (string.IsNullOrEmpty(name) || !name.StartsWith("DraleRel-", StringComparison.Ordinal)) return;
			int size;
			var props = Props(name, out size);
			// A zero handle makes ControlTrace find the session by name, and failures such as no
			// session of that name are ignored.
			try { ControlTrace(0, name, props, CONTROLCODE_STOP); } catch (Exception) { }
			finally { Marshal.FreeHGlobal(props); }
		}

		private static IntPtr Props(string name, out int size)
		{
			// Returns an unmanaged block that the caller frees with FreeHGlobal: the structure
			// followed by 2048 bytes of room for the logger name.
			int nameOffset = Marshal.SizeOf(typeof(EVENT_TRACE_PROPERTIES));
			size = nameOffset + 2048;                 // room for the logger name after the structure
			var p = Marshal.AllocHGlobal(size);
			// Zeroed byte by byte so the name area and every field not set below start at 0.
			for (int i = 0; i < size; i++) Marshal.WriteByte(p, i, 0);
			// ClientContext selects the QPC clock for timestamps, the buffer size is in kilobytes
			// so there are up to 32 buffers of 64 KB, and every call gets a fresh Guid.
			var props = new EVENT_TRACE_PROPERTIES
			{
				Wnode = new WNODE_HEADER
				{
					BufferSize = (uint)size,
					Flags = WNODE_FLAG_TRACED_GUID,
					ClientContext = (uint)EVENT_TRACE_CLOCK_QPC,
					Guid = Guid.NewGuid(),
				},
				BufferSize = 64,
				MinimumBuffers = 4,
				MaximumBuffers = 32,
				LogFileMode = EVENT_TRACE_REAL_TIME_MODE,
				FlushTimer = 1,                        // seconds
				LoggerNameOffset = (uint)nameOffset,
			};
			Marshal.StructureToPtr(props, p, false);
			return p;
		}

		private const int CONTROLCODE_STOP = 1;
		private const int CONTROLCODE_ENABLE_PROVIDER = 1;
		private const uint WNODE_FLAG_TRACED_GUID = 0x00020000;
		private const uint EVENT_TRACE_REAL_TIME_MODE = 0x00000100;
		private const uint PROCESS_TRACE_MODE_REAL_TIME = 0x00000100;
		/// <summary>
		/// In this mode the callback receives an EVENT_RECORD, whose layout the offsets below
		/// describe.
		/// </summary>
		private const uint PROCESS_TRACE_MODE_EVENT_RECORD = 0x10000000;
		private const int EVENT_TRACE_CLOCK_QPC = 1;

		// Offsets into EVENT_RECORD, read straight out rather than marshalled. UserData follows the
		// ExtendedData pointer, so where it lies depends on our pointer size.
		private const int EVENT_RECORD_FLAGS = 4;
		private const int EVENT_RECORD_USER_DATA_LENGTH = 86;
		private const int EVENT_RECORD_EXTENDED_DATA = 88;

		[DllImport("advapi32.dll", EntryPoint = "StartTrace", CharSet = CharSet.Unicode)]
		private static extern int StartTrace(out ulong handle, string name, IntPtr props);

		[DllImport("advapi32.dll", EntryPoint = "ControlTrace", CharSet = CharSet.Unicode)]
		private static extern int ControlTrace(ulong handle, string name, IntPtr props, uint code);

		[DllImport("advapi32.dll", EntryPoint = "EnableTraceEx2")]
		private static extern int EnableTraceEx2(ulong handle, ref Guid provider, uint control, byte level, ulong any, ulong all, uint timeout, IntPtr parameters);

		[DllImport("advapi32.dll", EntryPoint = "OpenTrace", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern ulong OpenTrace(ref EVENT_TRACE_LOGFILE logfile);

		[DllImport("advapi32.dll", EntryPoint = "ProcessTrace")]
		private static extern int ProcessTrace(ulong[] handles, uint count, IntPtr start, IntPtr end);

		[DllImport("advapi32.dll", EntryPoint = "CloseTrace")]
		private static extern int CloseTrace(ulong handle);

		// ---- structures -----------------------------------------------------
		[StructLayout(LayoutKind.Sequential)]
		private struct EVENT_TRACE
		{
			public EVENT_TRACE_HEADER Header;
			public uint InstanceId;
			public uint ParentInstanceId;
			public Guid ParentGuid;
			public IntPtr MofData;
			public uint MofLength;
			public uint ClientContext;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct EVENT_TRACE_HEADER
		{
			public ushort Size;
			public byte HeaderType;
			public byte MarkerFlags;
			public uint Version;
			public uint ThreadId;
			public uint ProcessId;
			public long TimeStamp;
			public Guid Guid;
			public uint KernelTime;
			public uint UserTime;
		}

		/// <summary>
		/// Mirrors the native layout field by field because OpenTrace reads it by position; Listen
		/// sets only LoggerName, ProcessTraceMode and EventRecordCallback.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct EVENT_TRACE_LOGFILE
		{
			public string LogFileName;
			public string LoggerName;
			public long CurrentTime;
			public uint BuffersRead;
			public uint ProcessTraceMode;
			public EVENT_TRACE CurrentEvent;
			public TRACE_LOGFILE_HEADER LogfileHeader;
			public IntPtr BufferCallback;
			public uint BufferSize;
			public uint Filled;
			public uint EventsLost;
			[MarshalAs(UnmanagedType.FunctionPtr)]
			public EventRecordCallback EventRecordCallback;
			public uint IsKernelTrace;
			public IntPtr Context;
		};

		[StructLayout(LayoutKind.Sequential)]
		private struct EVENT_TRACE_PROPERTIES
		{
			public WNODE_HEADER Wnode;
			public uint BufferSize;
			public uint MinimumBuffers;
			public uint MaximumBuffers;
			public uint MaximumFileSize;
			public uint LogFileMode;
			public uint FlushTimer;
			public uint EnableFlags;
			public int AgeLimit;
			public uint NumberOfBuffers;
			public uint FreeBuffers;
			public uint EventsLost;
			public uint BuffersWritten;
			public uint LogBuffersLost;
			public uint RealTimeBuffersLost;
			public IntPtr LoggerThreadId;
			public uint LogFileNameOffset;
			public uint LoggerNameOffset;
		}

		/// <summary>
		/// The record pointer is valid only for the duration of the call.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate void EventRecordCallback(IntPtr record);

		[StructLayout(LayoutKind.Sequential)]
		private struct SYSTEMTIME { public ushort a, b, c, d, e, f, g, h; }

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct TIME_ZONE_INFORMATION
		{
			public int Bias;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string StandardName;
			public SYSTEMTIME StandardDate;
			public int StandardBias;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string DaylightName;
			public SYSTEMTIME DaylightDate;
			public int DaylightBias;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct TRACE_LOGFILE_HEADER
		{
			public uint BufferSize;
			public uint Version;
			public uint ProviderVersion;
			public uint NumberOfProcessors;
			public long EndTime;
			public uint TimerResolution;
			public uint MaximumFileSize;
			public uint LogFileMode;
			public uint BuffersWritten;
			public Guid LogInstanceGuid;
			public IntPtr LoggerName;
			public IntPtr LogFileName;
			public TIME_ZONE_INFORMATION TimeZone;
			public long BootTime;
			public long PerfFreq;
			public long StartTime;
			public uint ReservedFlags;
			public uint BuffersLost;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct WNODE_HEADER
		{
			public uint BufferSize;
			public uint ProviderId;
			public ulong HistoricalContext;
			public long TimeStamp;
			public Guid Guid;
			public uint ClientContext;
			public uint Flags;
		}
	}
}
