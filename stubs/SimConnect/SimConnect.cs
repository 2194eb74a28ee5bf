// Stand-in for the simulator's managed SimConnect library: it stands for a simulator that is not
// running. Only the members that DoorOverlay's SimConnectManager calls are here; the constructor
// always throws a COMException, as the real library does when no simulator answers.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Microsoft.FlightSimulator.SimConnect
{
    public enum SIMCONNECT_DATATYPE { INT32 }
    public enum SIMCONNECT_PERIOD { SECOND }
    public enum SIMCONNECT_DATA_REQUEST_FLAG { DEFAULT }

    public class SIMCONNECT_RECV_OPEN { }
    public class SIMCONNECT_RECV_QUIT { }
    public class SIMCONNECT_RECV_EXCEPTION { }

    public class SIMCONNECT_RECV_SIMOBJECT_DATA
    {
        public uint dwRequestID;
        public object[] dwData = Array.Empty<object>();
    }

    public delegate void RecvHandler<T>(SimConnect sender, T data);

#pragma warning disable CS0067 // the stand-in never raises its events
    public class SimConnect : IDisposable
    {
        public const uint SIMCONNECT_UNUSED = uint.MaxValue;
        public const uint SIMCONNECT_OBJECT_ID_USER = 0;

        public event RecvHandler<SIMCONNECT_RECV_OPEN>? OnRecvOpen;
        public event RecvHandler<SIMCONNECT_RECV_QUIT>? OnRecvQuit;
        public event RecvHandler<SIMCONNECT_RECV_EXCEPTION>? OnRecvException;
        public event RecvHandler<SIMCONNECT_RECV_SIMOBJECT_DATA>? OnRecvSimobjectData;

        public SimConnect(string name, IntPtr hWnd, uint userEventWin32, WaitHandle? hEventHandle, uint configIndex)
        {
            // Kein Simulator läuft: die Verbindung kommt nie zustande.
            throw new COMException("No simulator is running.", unchecked((int)0x80004005));
        }

        public void ReceiveMessage() { }

        public void AddToDataDefinition(Enum defineId, string datumName, string unitsName,
            SIMCONNECT_DATATYPE datumType, float epsilon, uint datumId) { }

        public void RegisterDataDefineStruct<T>(Enum defineId) { }

        public void RequestDataOnSimObject(Enum requestId, Enum defineId, uint objectId, SIMCONNECT_PERIOD period,
            SIMCONNECT_DATA_REQUEST_FLAG flags, uint origin, uint interval, uint limit) { }

        public void Dispose() { }
    }
}
