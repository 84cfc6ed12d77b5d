using System;
using System.Globalization;
using PLCBase;

namespace calmeDor.Communication
{
    /// <summary>
    /// The start: serves one PLC over Modbus/TCP, with its memory server in this process.
    /// Arguments: Modbus port, RPC server address, RPC port, PLC id, get_wait, code_type, code_param.
    /// Runs until Enter or the end of its input.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int rpc_port = int.Parse(args[2]);
            PLCRemotingSV.instance.initRemotingServer(rpc_port);

            ModbusSlaveComm slave = new ModbusSlaveComm(int.Parse(args[0]), args[1], rpc_port, byte.Parse(args[3]),
                double.Parse(args[4], CultureInfo.InvariantCulture), args[5], args[6]);
            if (!slave.initialize())
            {
                Console.WriteLine("The Modbus slave could not be initialized (code_type " + args[5] + ", code_param " + args[6] + ")");
                return 1;
            }

            Console.ReadLine();
            slave.destroy();
            return 0;
        }
    }
}
