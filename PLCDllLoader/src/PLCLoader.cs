using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Threading;
using PLCBase;

namespace PLCDllLoader
{
    public class PLCLoader : IPLCRunner
    {
        private PLCBase.DataStore _plc_mem = null;
        private string _name = "";
        private int _h_module = -1;
        private del_initialize _init = null;
        private del_execStep _exec_step = null;

        public PLCLoader(string name, int idx)
        {
            _name = name;
            // Each of the five areas is sized to 1000 elements. All range checks use the actual
            // Count of the area being accessed.
            _plc_mem = new DataStore(1000, 1000, 1000, 1000, 1000);

            PLCBase.MessageLogger.instance.initialize("./PLC.log");
        }

        public bool initialize(string file_name)
        {
            // Returns false if a library handle is already held. This instance never loads a
            // second library over the first.
            if (_h_module >= 0)
            {
                return false;
            }

            // The handle is stored before it is checked. A library that fails to load leaves no
            // handle; after a load, another call returns false even if a later lookup in this call
            // fails.
            _h_module = PLCDLLWrapper.LoadLibrary(file_name);
            if (_h_module <= 0)
            {
                _h_module = -1;
                return false;
            }

            // Both exports are resolved and checked before initialize is called, so the native
            // code never starts unless a step function is also available.
            IntPtr p_init = PLCDLLWrapper.GetProcAddress(_h_module, "initialize");
            if (IntPtr.Zero == p_init)
            {
                return false;
            }

            IntPtr p_step = PLCDLLWrapper.GetProcAddress(_h_module, "execStep");
            if (IntPtr.Zero == p_step)
            {
                return false;
            }


            _init = (del_initialize)Marshal.GetDelegateForFunctionPointer(p_init, typeof(del_initialize));
            _exec_step = (del_execStep)Marshal.GetDelegateForFunctionPointer(p_step, typeof(del_execStep));

            if (null == _init || null == _exec_step)
            {
                return false;
            }

            // The native initialize receives the same memory arrays that execStep later receives
            // on every cycle, so its logic always works on this one memory image.
            _init(_plc_mem.discrete_input, _plc_mem.coil, _plc_mem.input_register, _plc_mem.holding_register,
                  _plc_mem.general_register);

            return true;
        }

        public void destroy()
        {
            if (_h_module < 0)
            {
                return;
            }

            //Free the library:
            PLCDLLWrapper.FreeLibrary(_h_module);
            _h_module = -1;
            _init = null;
            _exec_step = null;

        }

        /// <summary>
        /// Runs one cycle of the native logic on the shared memory. Until initialize has succeeded,
        /// and again after destroy, _exec_step is null and this call throws NullReferenceException.
        /// </summary>
        public void execStep()
        {
            _exec_step(_plc_mem.discrete_input, _plc_mem.coil, _plc_mem.input_register, _plc_mem.holding_register,
                  _plc_mem.general_register);
        }

        public string getName()
        {
            return _name;
        }

        /// <summary>
        /// Enter and Exit follow Monitor rules. They must be paired on the same thread, and Exit
        /// throws SynchronizationLockException if that thread does not hold the lock. The read and
        /// write methods below do not take this lock themselves, so callers wrap them in lock_mem
        /// and unlock_mem.
        /// </summary>
        public void lock_mem()
        {
            Monitor.Enter(_plc_mem);
        }
        public void unlock_mem()
        {
            Monitor.Exit(_plc_mem);
        }

        /// <summary>
        /// Reads coils - i.e establishes which coils are ON and which are OFF.
        /// </summary>
        /// <param name="start_address">Starting address of coils</param>
        /// <param name="end_address">Last memory address</param>
        /// <returns>Returns state of coil.  True for ON and false for OFF</returns>
        public byte[] readCoils(int start_address, int end_address)
        {
            // Throws ArgumentOutOfRangeException before anything is allocated or copied, so a bad
            // range returns no partial data.
            int num = rangeLength(start_address, end_address, _plc_mem.coil);

            byte[] res = new byte[num];

            for(int i=0;i<num;i++)
                res[i] = _plc_mem.coil[i + start_address];

            return res;
        }

        /// <summary>
        /// Reads discrete inputs to the PLC.  Similar to 'readCoil'
        /// </summary>
        /// <param name="start_address">Starting address</param>
        /// <param name="end_address">Ending address</param>
        /// <returns>True for ON and false for OFF</returns>
        public byte[] readDiscreteInputs(int start_address, int end_address)
        {
            int num = rangeLength(start_address, end_address, _plc_mem.discrete_input);

            byte[] res = new byte[num];

            for (int i = 0; i < num; i++)
                res[i] = _plc_mem.discrete_input[i + start_address];

            return res;
        }

        /// <summary>
        /// Reads holding registers from PLC.  These contain various information
        /// that can be readby the master.
        /// </summary>
        /// <param name="start_address">Starting address</param>
        /// <param name="end_address">Ending address</param>
        /// <returns>Current value of holding register</returns>
        public ushort[] readHoldingRegisters(int start_address, int end_address)
        {
            int num = rangeLength(start_address, end_address, _plc_mem.holding_register);

            ushort[] res = new ushort[num];

            for (int i = 0; i < num; i++)
                res[i] = _plc_mem.holding_register[i + start_address];

            return res;
        }

        /// <summary>
        /// Read input registers from PLC.  These are flags that can be set, cleared
        /// whatever by the master.
        /// </summary>
        /// <param name="start_address">Starting address</param>
        /// <param name="end_address">Ending address</param>
        /// <returns>Current value of input register at given address.</returns>
        public ushort[] readInputRegisters(int start_address, int end_address)
        {
            int num = rangeLength(start_address, end_address, _plc_mem.input_register);

            ushort[] res = new ushort[num];

            for (int i = 0; i < num; i++)
                res[i] = _plc_mem.input_register[i + start_address];

            return res;
        }

        public byte[] readExceptionStatusCoils(int start_address, int end_address)
        {
            int num = rangeLength(start_address, end_address, _plc_mem.exception_status_coil);

            byte[] res = new byte[num];

            for (int i = 0; i < num; i++)
                res[i] = _plc_mem.exception_status_coil[i + start_address];

            return res;
        }

        public byte[] readDiagnosticRegisters(int start_address, int end_address)
        {
            int num = rangeLength(start_address, end_address, _plc_mem.diagnostic_register);

            byte[] res = new byte[num];

            for (int i = 0; i < num; i++)
                res[i] = _plc_mem.diagnostic_register[i + start_address];

            return res;
        }
        /// <summary>
        /// No range check is done here. The address is used directly as an index into the counter
        /// area.
        /// </summary>
        public ushort readCounter(int address)
        {
            return _plc_mem.counter[address];
        }

        public double[] readGeneralRegisters(int start_address, int end_address)
        {
            int num = rangeLength(start_address, end_address, _plc_mem.general_register);

            double[] res = new double[num];

            for (int i = 0; i < num; i++)
                res[i] = _plc_mem.general_register[i + start_address];

            return res;
        }

        /// <summary>
        /// Write coils.  Set or clear addresses filling in the start address
        /// and number of values to write.
        /// </summary>
        /// <param name="start_address">Starting address</param>
        /// <param name="values">Values to write</param>
        public void writeCoils(int start_address, byte[] values)
        {
            // The range is checked before the first element is written, so an out-of-range request
            // leaves the coils unchanged.
            checkWriteRange(start_address, values.Length, _plc_mem.coil);
            for (int i = 0; i < values.Length; i++)
            {
                _plc_mem.coil[i + start_address] = values[i];
            }
        }

        /// <summary>
        /// write discrete inputs.  Set or clear addresses filling in the start address
        /// and number of values to write.
        /// </summary>
        /// <param name="start_address">Starting address</param>
        /// <param name="values">Values to write</param>
        public void writeDiscreteInputs(int start_address, byte[] values)
        {

        }

        /// <summary>
        /// Writes input registers.  Set or clear addresses filling in the start address
        /// and number of values to write.
        /// </summary>
        /// <param name="start_address">Starting address</param>
        /// <param name="values">Values to write</param>
        public void writeInputRegisters(int start_address, ushort[] values)
        {
            checkWriteRange(start_address, values.Length, _plc_mem.input_register);
            for (int i = 0; i < values.Length; i++)
            {
                _plc_mem.input_register[i + start_address] = values[i];
            }
        }

        /// <summary>
        /// Writes holding registers.  Set or clear addresses filling in the start address
        /// and number of values to write.
        /// </summary>
        /// <param name="start_address">Starting address</param>
        /// <param name="values">Values to write</param>
        public void writeHoldingRegisters(int start_address, ushort[] values)
        {
            checkWriteRange(start_address, values.Length, _plc_mem.holding_register);
            for (int i = 0; i < values.Length; i++)
            {
                _plc_mem.holding_register[i + start_address] = values[i];
            }
        }

        public void writeDiagnosticRegisters(int start_address, byte[] values)
        {
            checkWriteRange(start_address, values.Length, _plc_mem.diagnostic_register);
            for (int i = 0; i < values.Length; i++)
            {
                _plc_mem.diagnostic_register[i + start_address] = values[i];
            }
        }

        public void writeCounter(int address, ushort value)
        {
                _plc_mem.counter[address] = value;
        }

        public void writeGeneralRegisters(int start_address, double[] values)
        {
            checkWriteRange(start_address, values.Length, _plc_mem.general_register);
            for (int i = 0; i < values.Length; i++)
            {
                _plc_mem.general_register[i + start_address] = values[i];
            }
        }

        /// <summary>
        /// Converts an inclusive address range into an element count. For example, start 10 and end
        /// 19 give 10, and start 5 with end 4 gives 0, which yields an empty array. The subtraction
        /// is done in long so extreme int arguments cannot wrap. A negative start, a reversed
        /// range, or an end at or beyond the area's Count throws.
        /// </summary>
        private static int rangeLength(int start_address, int end_address, ICollection area)
        {
            long num = (long)end_address - start_address + 1;
            if (start_address < 0 || num < 0 || end_address >= area.Count)
                throw new ArgumentOutOfRangeException("end_address");
            return (int)num;
        }

        /// <summary>
        /// Checks that start_address plus count fits inside the area. With 1000 elements, start 995
        /// and count 5 pass, but count 6 throws. A count of zero never throws, even for a start
        /// outside the area. The sum is done in long so a large start cannot wrap to a small value.
        /// </summary>
        private static void checkWriteRange(int start_address, int count, ICollection area)
        {
            if (count > 0 && (start_address < 0 || (long)start_address + count > area.Count))
                throw new ArgumentOutOfRangeException("start_address");
        }

        /// <summary>
        /// These signatures must match the native exports exactly. Arguments are passed in the
        /// order discrete inputs, coils, input registers, holding registers, general registers.
        /// </summary>
        private delegate void del_execStep(byte[] di, byte[] coil, ushort[] ir, ushort[] hr, double[] genr);
        private delegate void del_initialize(byte[] di, byte[] coil, ushort[] ir, ushort[] hr, double[] genr);
    }
}
