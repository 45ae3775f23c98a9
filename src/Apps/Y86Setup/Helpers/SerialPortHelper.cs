/*
 * Returns the port name unchanged when it exactly matches a port the system reports now, otherwise
 * "--", the value App uses for no port.
 */
using System.IO.Ports;
using System.Linq;

namespace CytaRix.Apps.Y86Setup.Helpers
{
    public static class SerialPortHelper
    {
        public static string ValidatePort(string portName)
        {
            var names = SerialPort.GetPortNames();
            var qry = names.Where(w => w == portName);
            if (qry.Any())
                return portName;
            return "--";
        }
    }
}
