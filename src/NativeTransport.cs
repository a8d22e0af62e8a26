/*
 * Wraps one native transport context from CALTATRATransport.dll. The constructor creates it and
 * checks the ABI version, Start sends one StartRequest describing the relay, session, player and
 * game, and Dispose destroys it. Native status reports come back through a stored callback
 * delegate and are raised as StatusChanged with a UTF-8 decoded message. With a zero handle, as
 * after Dispose, State, IsRunning, LocalPort and LastError return Failed, false, 0 and a fixed
 * text instead of calling native code. DirectPlayAvailable and RegisterGame are static and need no
 * context.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace FenvaTra;

public sealed class NativeTransport : IDisposable
{
    private nint _handle;
    /// <summary>
    /// Holding the delegate in a field keeps it reachable for as long as this object lives, because
    /// native code receives a function pointer to it through StartRequest.Callback.
    /// </summary>
    private readonly StatusCallback _callback;
    public event Action<TransportState, string>? StatusChanged;
    public NativeTransport()
    {
        _callback = OnStatus;
        _handle = Native.Create();
        if (_handle == 0) throw new InvalidOperationException("CALTATRATransport.dll could not create a transport context.");
        // The DLL must report ABI version 2 exactly; any other value aborts construction.
        if (Native.AbiVersion() != 2) throw new InvalidOperationException("CALTATRATransport.dll ABI version does not match the launcher.");
    }
    public int Start(bool host, string relayHost, ushort relayPort, string sessionHex, string sessionGuid, string secret, string clientId, string playerName, string gameExecutable, bool elevateGame = false)
    {
        // StructSize carries the marshaled size of StartRequest so native code receives the layout
        // size alongside the fields; UserData is left at zero.
        var request = new StartRequest { StructSize = (uint)Marshal.SizeOf<StartRequest>(), IsHost = host ? 1 : 0, RelayHost = relayHost, RelayPort = relayPort, SessionHex = sessionHex, SessionGuid = sessionGuid, TransportSecret = secret, ClientId = clientId, PlayerName = playerName, GameExecutable = gameExecutable, Callback = _callback };
        // The elevation flag is set on the context before every Start, so an earlier call's value
        // does not carry over.
        Native.SetElevation(_handle, elevateGame ? 1 : 0);
        return Native.Start(_handle, ref request);
    }
    public void Stop()
    {
        if (_handle != 0) Native.Stop(_handle);
    }
    public TransportState State => _handle == 0 ? TransportState.Failed : Native.GetState(_handle);
    public bool IsRunning => _handle != 0 && Native.IsRunning(_handle) != 0;
    public ushort LocalPort => _handle == 0 ? (ushort)0 : Native.LocalPort(_handle);
    public string LastError
    {
        get
        {
            if (_handle == 0) return "The native transport is unavailable.";
            // Two-call pattern: with a null buffer and size 0 the call returns the buffer size
            // needed, and a result of 0 or 1 is treated as no message.
            var needed = Native.CopyLastError(_handle, null, 0);
            if (needed <= 1) return "The native game transport could not start.";
            // For example, a needed size of 40 gives a 40-character builder whose capacity is
            // passed back as the buffer size; checked throws OverflowException if the size exceeds
            // int.MaxValue.
            var builder = new StringBuilder(checked((int)needed));
            Native.CopyLastError(_handle, builder, (nuint)builder.Capacity);
            return builder.ToString();
        }
    }
    public static bool DirectPlayAvailable => Native.DirectPlayAvailable() != 0;
    public static (int Result, string Message) RegisterGame(string gameExecutable)
    {
        var builder = new StringBuilder(1024);
        var result = Native.RegisterGame(gameExecutable, builder, (nuint)builder.Capacity);
        // The message is returned alongside the result code whether or not registration succeeded;
        // the buffer is fixed at 1024 characters.
        return (result, builder.ToString());
    }
    private void OnStatus(TransportState state, nint message, nint userData)
    {
        // A null native message pointer becomes an empty string; with no subscribers the report is
        // dropped.
        StatusChanged?.Invoke(state, Marshal.PtrToStringUTF8(message) ?? "");
    }
    public void Dispose()
    {
        if (_handle == 0) return;
        Native.Destroy(_handle);
        // Zeroing the handle makes a second Dispose and any later Stop no-ops and switches the
        // properties to their fallback values.
        _handle = 0;
        GC.SuppressFinalize(this);
    }

    private static class Native
    {
        private const string Dll = "CALTATRATransport.dll";
        [DllImport(Dll, EntryPoint = "caltatra_transport_abi_version", CallingConvention = CallingConvention.Cdecl)] public static extern uint AbiVersion();
        [DllImport(Dll, EntryPoint = "caltatra_transport_create", CallingConvention = CallingConvention.Cdecl)] public static extern nint Create();
        [DllImport(Dll, EntryPoint = "caltatra_transport_destroy", CallingConvention = CallingConvention.Cdecl)] public static extern void Destroy(nint handle);
        [DllImport(Dll, EntryPoint = "caltatra_transport_start", CallingConvention = CallingConvention.Cdecl)] public static extern int Start(nint handle, ref StartRequest request);
        [DllImport(Dll, EntryPoint = "caltatra_transport_set_launch_elevation", CallingConvention = CallingConvention.Cdecl)] public static extern void SetElevation(nint handle, int enabled);
        [DllImport(Dll, EntryPoint = "caltatra_transport_stop", CallingConvention = CallingConvention.Cdecl)] public static extern void Stop(nint handle);
        [DllImport(Dll, EntryPoint = "caltatra_transport_get_state", CallingConvention = CallingConvention.Cdecl)] public static extern TransportState GetState(nint handle);
        [DllImport(Dll, EntryPoint = "caltatra_transport_is_running", CallingConvention = CallingConvention.Cdecl)] public static extern int IsRunning(nint handle);
        [DllImport(Dll, EntryPoint = "caltatra_transport_local_port", CallingConvention = CallingConvention.Cdecl)] public static extern ushort LocalPort(nint handle);
        [DllImport(Dll, EntryPoint = "caltatra_transport_copy_last_error", CallingConvention = CallingConvention.Cdecl)] public static extern nuint CopyLastError(nint handle, [Out, MarshalAs(UnmanagedType.LPStr)] StringBuilder? buffer, nuint bufferSize);
        [DllImport(Dll, EntryPoint = "caltatra_transport_directplay_available", CallingConvention = CallingConvention.Cdecl)] public static extern int DirectPlayAvailable();
        [DllImport(Dll, EntryPoint = "caltatra_transport_register_game", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)] public static extern int RegisterGame(string? gameExecutable, [Out, MarshalAs(UnmanagedType.LPStr)] StringBuilder message, nuint messageSize);
    }
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void StatusCallback(TransportState state, nint message, nint userData);
    /// <summary>
    /// Fields are marshaled in declaration order; each string is sent as UTF-8 except
    /// GameExecutable, which goes as UTF-16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartRequest
    {
        public uint StructSize;
        public int IsHost;
        [MarshalAs(UnmanagedType.LPUTF8Str)] public string RelayHost;
        public ushort RelayPort;
        [MarshalAs(UnmanagedType.LPUTF8Str)] public string SessionHex;
        [MarshalAs(UnmanagedType.LPUTF8Str)] public string SessionGuid;
        [MarshalAs(UnmanagedType.LPUTF8Str)] public string TransportSecret;
        [MarshalAs(UnmanagedType.LPUTF8Str)] public string ClientId;
        [MarshalAs(UnmanagedType.LPUTF8Str)] public string PlayerName;
        [MarshalAs(UnmanagedType.LPWStr)] public string GameExecutable;
        public StatusCallback Callback;
        public nint UserData;
    }
}

/// <summary>
/// Values returned by GetState and passed to StatusChanged; a missing context reports Failed.
/// </summary>
public enum TransportState { Idle, Starting, Running, Stopped, Failed }
