/*
 * Reads six aircraft exit-open flags from the simulator through SimConnect on a dedicated STA
 * thread that owns a hidden message-only window. Start launches that thread, which registers a
 * window class, creates the window, tries to connect and then pumps Win32 messages. SimConnect
 * posts WM_USER_SIMCONNECT to the window, and WndProc drains the pending data through
 * ReceiveMessage. After the open event, each door gets its own data definition and a
 * once-per-second request, and OnData stores the answers in DoorOpen by request ID. A lost or
 * failed connection schedules a reconnect after five seconds, and Disconnect ends the pump by
 * posting a private quit message.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.FlightSimulator.SimConnect;

namespace DoorOverlay
{
    /// <summary>
    /// Values are cast from the door index, so their order must match DoorOpen indices 0–5 and the
    /// index in "EXIT OPEN:i".
    /// </summary>
    internal enum DEF
    {
        Door0, Door1, Door2, Door3, Door4, Door5,
    }
    internal enum REQ
    {
        Door0, Door1, Door2, Door3, Door4, Door5,
    }

    /// <summary>
    /// Pack=1 sequential layout matches the single INT32 field of each data definition, so
    /// SimConnect can unpack received data into this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct SingleInt32 { public int Value; }

    internal class SimConnectManager
    {
        private SimConnect?       _sc;
        private Thread?           _thread;
        private bool              _running;
        private System.Windows.Threading.Dispatcher? _dispatcher;
        private nint              _mainHwnd = IntPtr.Zero;

        /// <summary>
        /// WM_USER + 2, the message SimConnect posts to the window when data is waiting.
        /// </summary>
        public const uint WM_USER_SIMCONNECT = 0x0402;
        /// <summary>
        /// Checked before dispatch, so it ends the loop without reaching WndProc.
        /// </summary>
        private const uint WM_QUIT_THREAD    = 0x0403;

        /// <summary>
        /// Indexed by door number; its length of six also bounds the registration loop and the
        /// request-ID check in OnData.
        /// </summary>
        public bool[]  DoorOpen { get; } = new bool[6];
        public bool    Connected { get; private set; }
        public event Action<bool>? ConnectionChanged;

        // ── Win32 Message Loop ────────────────────────────────────────

        private nint _msgHwnd = IntPtr.Zero;
        [DllImport("user32.dll", EntryPoint = "CreateWindowEx")] private static extern nint CreateWindowEx(uint dwExStyle, string lpClassName, string lpWindowName, uint dwStyle, int x, int y, int nWidth, int nHeight, nint hWndParent, nint hMenu, nint hInstance, nint lpParam);
        [DllImport("user32.dll", EntryPoint = "DestroyWindow")]   private static extern bool DestroyWindow(nint hwnd);
        [DllImport("user32.dll", EntryPoint = "GetMessage")]      private static extern int GetMessage(out MSG msg, nint hwnd, uint min, uint max);
        [DllImport("user32.dll", EntryPoint = "TranslateMessage")] private static extern bool TranslateMessage(ref MSG msg);
        [DllImport("user32.dll", EntryPoint = "DispatchMessage")] private static extern nint DispatchMessage(ref MSG msg);
        [DllImport("user32.dll", EntryPoint = "PostMessage")]     private static extern bool PostMessage(nint hwnd, uint msg, nint wp, nint lp);
        [DllImport("user32.dll", EntryPoint = "DefWindowProc")]   private static extern nint DefWindowProc(nint hwnd, uint msg, nint wp, nint lp);
        [DllImport("kernel32.dll", EntryPoint = "GetModuleHandle")] private static extern nint GetModuleHandle(string name);
        [DllImport("user32.dll", EntryPoint = "RegisterClass")] private static extern ushort RegisterClass(ref WNDCLASS wc);

        private delegate nint WndProcDelegate(nint hwnd, uint msg, nint wp, nint lp);
        /// <summary>
        /// Kept in a field so the delegate is not collected while native code still holds its
        /// function pointer.
        /// </summary>
        private WndProcDelegate? _wndProcDelegate;

        private struct MSG { public nint hwnd; public uint message; public nint wParam; public nint lParam; public uint time; public int ptX; public int ptY; }
        private struct WNDCLASS
        {
            public uint style; public nint lpfnWndProc; public int cbClsExtra; public int cbWndExtra;
            public nint hInstance; public nint hIcon; public nint hCursor; public nint hbrBackground;
            public string? lpszMenuName; public string? lpszClassName;
        }

        public void Start(System.Windows.Threading.Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
            _running    = true;
            _thread     = new Thread(ThreadLoop) { IsBackground = true, Name = "SimConnectThread" };
            // GetMessage only retrieves messages for windows owned by the calling thread, so the
            // window and the pump must both live here.
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
        }

        private void ThreadLoop()
        {
            _wndProcDelegate = WndProc;
            var wc = new WNDCLASS
            {
                lpfnWndProc  = Marshal.GetFunctionPointerForDelegate(_wndProcDelegate),
                hInstance     = GetModuleHandle(null!),
                lpszClassName = "DoorOverlaySimConnect"
            };
            RegisterClass(ref wc);
            // A parent of -3 (HWND_MESSAGE) makes a message-only window; TryConnect returns early
            // while _msgHwnd is zero, so it must run after this.
            _msgHwnd = CreateWindowEx(0, "DoorOverlaySimConnect", "", 0, 0, 0, 0, 0, new IntPtr(-3), IntPtr.Zero, GetModuleHandle(null!), IntPtr.Zero);

            TryConnect();

            while (_running)
            {
                int ret = GetMessage(out var msg, IntPtr.Zero, 0, 0);
                // GetMessage returns 0 for WM_QUIT and -1 on error; either one stops the pump.
                if (ret == 0 || ret == -1 || msg.message == WM_QUIT_THREAD) break;
                TranslateMessage(ref msg);
                DispatchMessage(ref msg);
            }
            DestroyWindow(_msgHwnd);
            _msgHwnd = IntPtr.Zero;
        }

        private nint WndProc(nint hwnd, uint msg, nint wp, nint lp)
        {
            if (msg == WM_USER_SIMCONNECT)
            {
                try
                {
                    // Runs the handlers registered in TryConnect on this thread.
                    _sc?.ReceiveMessage();
                }
                catch
                {
                    // SimConnect connection lost — reset and retry after 5s
                    Connected = false;
                    _sc = null;
                    NotifyConnectionChanged(false);

                    // With AutoReset false the timer fires once; Elapsed runs on a thread-pool
                    // thread, so the retried TryConnect runs off the message thread.
                    var t = new System.Timers.Timer(5000) { AutoReset = false };
                    t.Elapsed += (_, _) => { t.Dispose(); TryConnect(); };
                    t.Start();
                }
            }
            // Every message, including the SimConnect one, still goes to default processing.
            return DefWindowProc(hwnd, msg, wp, lp);
        }

        private void TryConnect()
        {
            // Skips the attempt while a connection is open, or when no window exists yet or it has
            // been destroyed.
            if (Connected || _msgHwnd == IntPtr.Zero) return;
            try
            {
                _sc?.Dispose();
                // Binds SimConnect notifications to _msgHwnd; Connected stays false until
                // OnRecvOpen fires.
                _sc = new SimConnect("A320 Door Overlay", _msgHwnd, WM_USER_SIMCONNECT, null, 0);
                // Data registration waits until the open event confirms the link.
                _sc.OnRecvOpen           += (s, d) => { Connected = true; NotifyConnectionChanged(true); RegisterDoorData(); };
                _sc.OnRecvQuit           += (s, d) =>
                {
                    Connected = false;
                    _sc = null;
                    NotifyConnectionChanged(false);
                    var t = new System.Timers.Timer(5000) { AutoReset = false };
                    t.Elapsed += (_, _) => { t.Dispose(); TryConnect(); };
                    t.Start();
                };
                _sc.OnRecvException      += (s, d) => { /* ignore exceptions safely */ };
                _sc.OnRecvSimobjectData  += OnData;
            }
            catch { /* retry after 5s */ _sc = null; var t = new System.Timers.Timer(5000) { AutoReset = false }; t.Elapsed += (_, _) => { t.Dispose(); TryConnect(); }; t.Start(); }
        }

        private void RegisterDoorData()
        {
            if (_sc == null) return;
            try
            {
                for (int i = 0; i < DoorOpen.Length; i++)
                {
                    var def = (DEF)i;
                    // For i = 2 this defines "EXIT OPEN:2" as an INT32 bool under DEF.Door2 and
                    // requests it as REQ.Door2, which OnData maps back to DoorOpen[2].
                    _sc.AddToDataDefinition(def, $"EXIT OPEN:{i}", "bool",
                        SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);

                    _sc.RegisterDataDefineStruct<SingleInt32>(def);

                    _sc.RequestDataOnSimObject((REQ)i, def,
                        SimConnect.SIMCONNECT_OBJECT_ID_USER,
                        SIMCONNECT_PERIOD.SECOND,
                        SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                        0, 0, 0);
                }
            }
            catch { }
        }

        private void OnData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
        {
            int id = (int)data.dwRequestID;
            // Ignores request IDs that fall outside the six doors.
            if (id < 0 || id >= DoorOpen.Length) return;
            try
            {
                // dwData is object[] — extract first element
                var raw = data.dwData[0];
                // Accepts either the registered struct or a boxed integer; any nonzero value means
                // open.
                if (raw is SingleInt32 s)
                    DoorOpen[id] = s.Value != 0;
                else
                    DoorOpen[id] = Convert.ToInt32(raw) != 0;
            }
            catch { }
        }

        private void NotifyConnectionChanged(bool state)
        {
            // Queues the event on the UI dispatcher so subscribers never run on the SimConnect or
            // timer thread; nothing is raised if Start was never called.
            _dispatcher?.BeginInvoke(() => ConnectionChanged?.Invoke(state));
        }

        public void HandleMessage() { }

        public void Disconnect()
        {
            _running = false;
            // Clearing _running alone would not wake a GetMessage that is blocked, so the quit
            // message is posted to unblock it.
            if (_msgHwnd != IntPtr.Zero) PostMessage(_msgHwnd, WM_QUIT_THREAD, IntPtr.Zero, IntPtr.Zero);
            try { _sc?.Dispose(); } catch { }
            _sc = null;
            Connected = false;
        }
    }
}
