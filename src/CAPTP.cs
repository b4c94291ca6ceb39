using System.IO.Ports;

namespace FwUpdate
{
    public static class CAPTP
    {
        static SerialPort _port = new SerialPort("COM1", 57600, Parity.None, 8, StopBits.One);

        public static void Init()
        {
            try
            {
                // Any error from Open is ignored, so the port may stay closed.
                _port.Open();
            }
            catch
            {
            }
        }
    }
}
