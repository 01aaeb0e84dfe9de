namespace VALVATRO.DeviceManagerInterface
{
    /// <summary>
    /// Callbacks of the native server: register table and identification requests from the
    /// connected client. Implemented by DeviceComService (which passes them on) and by the Simulator.
    /// </summary>
    public interface ICallBackService
    {
        int ReadHoldingRegistersTable(int startRef, short[] regArr, int refCnt);

        int WriteHoldingRegistersTable(int startRef, short[] regArr, int refCnt);

        int ReadInputRegistersTable(int startRef, short[] regArr, int refCnt);

        int GetSlaveId(char[] bufferArr, int maxBufSize);

        int GetRunIndicatorStatus();

        int GetDeviceIdObject(int objId, char[] bufferArr, int maxBufSize);
    }
}
