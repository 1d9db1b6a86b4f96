/*
 * Loads a J2534 PassThru library at run time, binds its exports to delegates and wraps the few
 * calls the backend needs: device and ISO 9141 channel open and close, configuration and init
 * ioctls, battery voltage, and single-frame write and polled read. All state sits in static fields
 * shared with the rest of Backend: the library handle, device and channel ids with their open
 * flags, the init flag, and the KWP71 counter and ECU address. The required order is LoadJ2534,
 * then PassThruOpen, then a channel connect, then FiveBaudInit before traffic. CloseChannel,
 * CloseJ2534 and UnloadJ2534 undo these steps and reset the flags.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace JallaLix
{
    /// <summary>
    /// J2534 04.04 access: the device's FunctionLibrary is loaded at run time (LoadLibrary on
    /// Windows, dlopen under Mono on Linux) and its PassThru functions are called through
    /// delegates. "unsigned long" of the standard is 32 bits, as in the Windows ABI.
    /// </summary>
    public static partial class Backend
    {
        /// <summary>
        /// Numeric ids passed to PassThruConnect, PassThruIoctl, SET_CONFIG and
        /// PassThruStartMsgFilter. They must match the values the J2534 04.04 library expects.
        /// </summary>
        private const uint ProtocolIso9141 = 3;
        private const uint IoctlSetConfig = 2;
        private const uint IoctlReadVbatt = 3;
        private const uint IoctlFiveBaudInit = 4;
        private const uint IoctlClearRxBuffer = 8;
        private const uint ConfigLoopback = 3;
        private const uint PassFilter = 1;
        /// <summary>
        /// Size of one PASSTHRU_MSG: six 32-bit header fields (protocol, RxStatus, TxFlags,
        /// timestamp, DataSize, ExtraDataIndex) followed by a 4128-byte data area. NewMsg and Read
        /// use offsets 0, 4, 16, 20 and 24 of this layout.
        /// </summary>
        private const int MsgSize = 24 + 4128;

        /// <summary>
        /// Each delegate mirrors one PassThru export, using 32-bit uints for the standard's
        /// unsigned longs. PassThruMsgsFn serves both ReadMsgs and WriteMsgs because the two share
        /// a signature.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int PassThruOpenFn(IntPtr name, out uint deviceId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int PassThruCloseFn(uint deviceId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int PassThruConnectFn(uint deviceId, uint protocolId, uint flags, uint baud, out uint channelId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int PassThruDisconnectFn(uint channelId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int PassThruMsgsFn(uint channelId, IntPtr msgs, ref uint numMsgs, uint timeout);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int PassThruStartMsgFilterFn(uint channelId, uint filterType, IntPtr mask, IntPtr pattern, IntPtr flowControl, out uint filterId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int PassThruIoctlFn(uint id, uint ioctlId, IntPtr input, IntPtr output);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int PassThruReadVersionFn(uint deviceId, StringBuilder firmware, StringBuilder dll, StringBuilder api);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int PassThruGetLastErrorFn(StringBuilder text);

        /// <summary>
        /// Windows loader entry points, used only when IsUnix is false.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = true)] private static extern IntPtr LoadLibrary(string path);
        [DllImport("kernel32", CharSet = CharSet.Ansi)] private static extern IntPtr GetProcAddress(IntPtr module, string name);
        [DllImport("kernel32")] private static extern bool FreeLibrary(IntPtr module);
        /// <summary>
        /// libdl entry points for Linux under Mono. dlerror supplies the reason text when dlopen
        /// fails.
        /// </summary>
        [DllImport("libdl.so.2")] private static extern IntPtr dlopen(string path, int mode);
        [DllImport("libdl.so.2")] private static extern IntPtr dlsym(IntPtr handle, string name);
        [DllImport("libdl.so.2")] private static extern int dlclose(IntPtr handle);
        [DllImport("libdl.so.2")] private static extern IntPtr dlerror();

        /// <summary>
        /// _library is zero whenever no library is loaded, and the open flags tell whether
        /// _deviceId and _channelId are valid. _initOk is cleared together with the channel,
        /// because an init belongs to one channel.
        /// </summary>
        private static IntPtr _library;
        private static string _libraryPath;
        private static uint _deviceId;
        private static bool _deviceOpen;
        private static uint _channelId;
        private static bool _channelOpen;
        private static bool _initOk;
        /// <summary>
        /// _kwCounter is the KWP71 block counter and _ecuAddress the address last given to
        /// TryFiveBaud. Family.Frame, Wrap and Unframe read and update them.
        /// </summary>
        private static byte _kwCounter;
        private static byte _ecuAddress;

        /// <summary>
        /// Bound by LoadJ2534. UnloadJ2534 does not clear them, so the open flags, not these
        /// fields, tell whether they may be called.
        /// </summary>
        private static PassThruOpenFn _open;
        private static PassThruCloseFn _close;
        private static PassThruConnectFn _connect;
        private static PassThruDisconnectFn _disconnect;
        private static PassThruMsgsFn _readMsgs;
        private static PassThruMsgsFn _writeMsgs;
        private static PassThruStartMsgFilterFn _startMsgFilter;
        private static PassThruIoctlFn _ioctl;
        private static PassThruReadVersionFn _readVersion;
        private static PassThruGetLastErrorFn _getLastError;

        /// <summary>
        /// Mono reports Linux as PlatformID.Unix. MacOSX is also routed to the libdl path.
        /// </summary>
        private static bool IsUnix
        {
            get { return Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX; }
        }

        /// <summary>Loads the library and binds the PassThru functions; returns an error text or null.</summary>
        private static string LoadJ2534(string path)
        {
            // Mode 2 is RTLD_NOW, so unresolved symbols of the library fail at load time rather
            // than at first call.
            _library = IsUnix ? dlopen(path, 2) : LoadLibrary(path);
            if (_library == IntPtr.Zero)
            {
                // The loader's reason is fetched right away, before another native call can
                // replace it.
                string why = IsUnix ? Marshal.PtrToStringAnsi(dlerror()) : "error " + Marshal.GetLastWin32Error();
                return "J2534 library could not be loaded: " + path + " (" + why + ")";
            }
            // All ten exports must bind. A missing one throws from Bind, and the library is
            // unloaded again, leaving _library zero.
            try
            {
                _open = Bind<PassThruOpenFn>("PassThruOpen");
                _close = Bind<PassThruCloseFn>("PassThruClose");
                _connect = Bind<PassThruConnectFn>("PassThruConnect");
                _disconnect = Bind<PassThruDisconnectFn>("PassThruDisconnect");
                _readMsgs = Bind<PassThruMsgsFn>("PassThruReadMsgs");
                _writeMsgs = Bind<PassThruMsgsFn>("PassThruWriteMsgs");
                _startMsgFilter = Bind<PassThruStartMsgFilterFn>("PassThruStartMsgFilter");
                _ioctl = Bind<PassThruIoctlFn>("PassThruIoctl");
                _readVersion = Bind<PassThruReadVersionFn>("PassThruReadVersion");
                _getLastError = Bind<PassThruGetLastErrorFn>("PassThruGetLastError");
            }
            catch (Exception ex)
            {
                UnloadJ2534();
                return ex.Message;
            }
            // _libraryPath is set only on success; OpenDll compares against it to avoid reloading
            // the same library.
            _libraryPath = path;
            return null;
        }

        private static T Bind<T>(string name) where T : class
        {
            // GetProcAddress and dlsym both return zero for a missing export. That becomes an
            // exception, so LoadJ2534 can report the missing name.
            IntPtr fn = IsUnix ? dlsym(_library, name) : GetProcAddress(_library, name);
            if (fn == IntPtr.Zero) throw new InvalidOperationException("J2534 library lacks " + name + ".");
            return Marshal.GetDelegateForFunctionPointer(fn, typeof(T)) as T;
        }

        /// <summary>Disconnects the channel, closes the device and unloads the library; safe when nothing is open.</summary>
        private static void CloseJ2534()
        {
            CloseChannel();
            // The channel is disconnected before the device is closed, and the library is unloaded
            // last, because both calls go into the library.
            if (_deviceOpen) _close(_deviceId);
            _deviceOpen = false;
            UnloadJ2534();
        }

        private static void CloseChannel()
        {
            // The flags are reset whatever PassThruDisconnect returns, so the next connect starts
            // from a closed state.
            if (_channelOpen) _disconnect(_channelId);
            _channelOpen = false;
            _initOk = false;
        }

        private static void UnloadJ2534()
        {
            if (_library != IntPtr.Zero)
            {
                if (IsUnix) dlclose(_library);
                else FreeLibrary(_library);
            }
            _library = IntPtr.Zero;
            _libraryPath = null;
        }

        /// <summary>
        /// Formats a J2534 status with the library's last error text. For example, code 16 gives
        /// "PassThruWriteMsgs failed: error 0x10" followed by the text in parentheses.
        /// </summary>
        private static string ErrorText(string call, int code)
        {
            StringBuilder text = new StringBuilder(256);
            // Failures of PassThruGetLastError are ignored, so the status code is still reported.
            // An empty text leaves off the parentheses.
            try
            {
                _getLastError(text);
            }
            catch
            {
            }
            return call + " failed: error 0x" + code.ToString("X2") + (text.Length > 0 ? " (" + text + ")" : string.Empty);
        }

        private static int SetLoopbackOff(uint channelId)
        {
            // Builds an SCONFIG_LIST for SET_CONFIG: an 8-byte SCONFIG holding LOOPBACK and 0, and
            // a list holding the count 1 followed, at pointer alignment, by a pointer to that
            // SCONFIG.
            IntPtr config = Marshal.AllocHGlobal(8);
            IntPtr list = Marshal.AllocHGlobal(2 * IntPtr.Size);
            try
            {
                Marshal.WriteInt32(config, 0, (int)ConfigLoopback);
                Marshal.WriteInt32(config, 4, 0);
                Marshal.WriteInt32(list, 0, 1);
                Marshal.WriteIntPtr(list, IntPtr.Size, config);
                return _ioctl(channelId, IoctlSetConfig, list, IntPtr.Zero);
            }
            finally
            {
                // The unmanaged buffers are freed whether the ioctl returns or throws.
                Marshal.FreeHGlobal(list);
                Marshal.FreeHGlobal(config);
            }
        }

        /// <summary>A pass filter with a zero mask, so every received frame reaches ReadMsgs.</summary>
        private static int StartPassAllFilter(uint channelId)
        {
            // Mask and pattern are one-byte messages of 00. IntPtr.Zero is passed for the
            // flow-control message, which J2534 uses only for ISO 15765.
            IntPtr mask = NewMsg(new byte[] { 0 });
            IntPtr pattern = NewMsg(new byte[] { 0 });
            try
            {
                uint filterId;
                return _startMsgFilter(channelId, PassFilter, mask, pattern, IntPtr.Zero, out filterId);
            }
            finally
            {
                Marshal.FreeHGlobal(mask);
                Marshal.FreeHGlobal(pattern);
            }
        }

        /// <summary>FIVE_BAUD_INIT at the address; returns the J2534 status and the key bytes.</summary>
        private static int FiveBaudInit(uint address, out byte[] keyBytes)
        {
            // keyBytes stays empty unless the ioctl succeeds.
            keyBytes = new byte[0];
            // Input and output are SBYTE_ARRAY structures: a 32-bit byte count followed, at
            // pointer alignment, by a pointer to the bytes. Only the low byte of the address is
            // sent, and the output buffer holds up to 16 key bytes.
            IntPtr inBytes = Marshal.AllocHGlobal(4);
            IntPtr outBytes = Marshal.AllocHGlobal(16);
            IntPtr input = Marshal.AllocHGlobal(2 * IntPtr.Size);
            IntPtr output = Marshal.AllocHGlobal(2 * IntPtr.Size);
            try
            {
                Marshal.WriteByte(inBytes, (byte)address);
                Marshal.WriteInt32(input, 0, 1);
                Marshal.WriteIntPtr(input, IntPtr.Size, inBytes);
                Marshal.WriteInt32(output, 0, 0);
                Marshal.WriteIntPtr(output, IntPtr.Size, outBytes);
                int rc = _ioctl(_channelId, IoctlFiveBaudInit, input, output);
                if (rc == 0)
                {
                    // The library writes the received count into the output structure, and it is
                    // capped at the 16 allocated bytes. A reported count of 2 copies two key
                    // bytes; a larger one copies 16.
                    keyBytes = new byte[Math.Min(16, Marshal.ReadInt32(output, 0))];
                    Marshal.Copy(outBytes, keyBytes, 0, keyBytes.Length);
                }
                return rc;
            }
            finally
            {
                Marshal.FreeHGlobal(inBytes);
                Marshal.FreeHGlobal(outBytes);
                Marshal.FreeHGlobal(input);
                Marshal.FreeHGlobal(output);
            }
        }

        private static int ReadVbatt(out uint millivolts)
        {
            IntPtr output = Marshal.AllocHGlobal(4);
            try
            {
                // READ_VBATT is a device-level ioctl, so it uses _deviceId and needs no channel.
                // The output is one 32-bit value in millivolts.
                int rc = _ioctl(_deviceId, IoctlReadVbatt, IntPtr.Zero, output);
                millivolts = (uint)Marshal.ReadInt32(output);
                return rc;
            }
            finally
            {
                Marshal.FreeHGlobal(output);
            }
        }

        private static IntPtr NewMsg(byte[] data)
        {
            IntPtr msg = Marshal.AllocHGlobal(MsgSize);
            // The 24-byte header is zeroed first so RxStatus, TxFlags and timestamp carry no
            // leftover heap data. DataSize and ExtraDataIndex are both set to the data length. For
            // example, data 01 00 gives protocol 3, DataSize 2 and data 01 00.
            for (int i = 0; i < 24; i += 4) Marshal.WriteInt32(msg, i, 0);
            Marshal.WriteInt32(msg, 0, (int)ProtocolIso9141);
            Marshal.WriteInt32(msg, 16, data.Length);
            Marshal.WriteInt32(msg, 20, data.Length);
            Marshal.Copy(data, 0, msg + 24, data.Length);
            return msg;
        }

        /// <summary>Writes one frame; the error text, or null when it went out.</summary>
        private static string Write(byte[] frame)
        {
            // Clearing the receive buffer first drops old frames, so the Read after a Write sees
            // only traffic that follows this frame. The status of this ioctl is not checked.
            _ioctl(_channelId, IoctlClearRxBuffer, IntPtr.Zero, IntPtr.Zero);
            IntPtr msg = NewMsg(frame);
            try
            {
                uint count = 1;
                // A send counts only when the call succeeds and the library reports exactly one
                // message written within 500 ms.
                int rc = _writeMsgs(_channelId, msg, ref count, 500);
                return rc == 0 && count == 1 ? null : ErrorText("PassThruWriteMsgs", rc);
            }
            finally
            {
                Marshal.FreeHGlobal(msg);
            }
        }

        /// <summary>The frames received within the timeout; transmit echoes and empty indications are skipped.</summary>
        private static List<byte[]> Read(int timeoutMs, bool firstOnly)
        {
            List<byte[]> frames = new List<byte[]>();
            IntPtr msg = Marshal.AllocHGlobal(MsgSize);
            try
            {
                // ReadMsgs is polled with zero timeout, with a 10 ms sleep after each empty poll.
                // The deadline is checked only after an empty poll, so a timeout of 0 still drains
                // every frame already queued; Run relies on this after its run window.
                DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                while (true)
                {
                    uint count = 1;
                    int rc = _readMsgs(_channelId, msg, ref count, 0);
                    if (rc == 0 && count == 1)
                    {
                        int size = Marshal.ReadInt32(msg, 16);
                        // Bit 0 of RxStatus marks a transmit echo. Echoes and zero-length
                        // indications are skipped but do not end the loop.
                        bool echo = (Marshal.ReadInt32(msg, 4) & 1) != 0;
                        if (size > 0 && !echo)
                        {
                            // DataSize is capped at the 4128-byte data area before copying.
                            byte[] data = new byte[Math.Min(size, 4128)];
                            Marshal.Copy(msg + 24, data, 0, data.Length);
                            frames.Add(data);
                            // With firstOnly, the first real frame ends the read at once.
                            // Otherwise frames are gathered until the deadline passes.
                            if (firstOnly) break;
                        }
                        continue;
                    }
                    if (DateTime.UtcNow >= end) break;
                    Thread.Sleep(10);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(msg);
            }
            return frames;
        }
    }
}
