// Starts one of the stand-ins for the hosts the firmware update tool talks to:
//   device <tty> <key> [version]                      the PB1000 device on a serial line (DeviceStub)
//   service <port> <model> <version> <firmware file>  the management service on 127.0.0.1 (ServiceStub)
using System;

namespace Stubs
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length >= 3 && args[0] == "device")
            {
                new DeviceStub(args[1], args[2], args.Length > 3 ? args[3] : null).Run();
            }
            else if (args.Length == 5 && args[0] == "service")
            {
                new ServiceStub(Convert.ToInt32(args[1]), args[2], args[3], args[4]).Run();
            }
            else
            {
                Console.WriteLine("usage: device <tty> <key> [version] | service <port> <model> <version> <firmware file>");
                return 1;
            }

            return 0;
        }
    }
}
