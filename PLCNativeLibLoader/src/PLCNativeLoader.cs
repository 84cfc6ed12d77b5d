/*
 * Runs a native PLC program through NativeLibWrapper, using a managed DataStore as its memory.
 * initialize loads the library and hands the native side the five DataStore arrays; execStep
 * passes the same arrays on each scan so native code works on them in place; destroy releases the
 * id. The read and write methods copy ranges in and out of those same arrays. The expected order
 * is initialize once, execStep repeatedly, then destroy.
 */
using PLCBase;

namespace PLCNativeLibLoader
{
	public class PLCNativeLoader : IPLCRunner
	{
		/// <summary>
		/// Shared by the native program and the read/write methods, and also the object that
		/// lock_mem and unlock_mem monitor.
		/// </summary>
		private DataStore _plc_mem = null;
		private string _name = "";
		/// <summary>
		/// Id from loadLibrary; -1 means no program is loaded, and both initialize and destroy test
		/// for it.
		/// </summary>
		private int _h_module = -1;

		public PLCNativeLoader(string name, int idx)
		{
			this._name = name;
			this._plc_mem = new DataStore(1000, 1000, 1000, 1000, 1000);

			MessageLogger.instance.initialize("./PLC.log");
		}

		/// <summary>
		/// Refuses a second load while an id is held, so destroy must run before another file is
		/// loaded. On success the result is whatever native initialize reports.
		/// </summary>
		public bool initialize(string file_name)
		{
			if (-1 != this._h_module)
			{
				return false;
			}

			this._h_module = NativeLibWrapper.loadLibrary(file_name);
			// Zero and negative ids both count as failure, and leave no program loaded.
			if (0 >= this._h_module)
			{
				this._h_module = -1;
				return false;
			}

			return NativeLibWrapper.initialize(
				this._h_module, this._plc_mem.discrete_input, this._plc_mem.coil,
				this._plc_mem.input_register, this._plc_mem.holding_register,
				this._plc_mem.general_register);
		}

		public void destroy()
		{
			if (-1 == this._h_module)
			{
				return;
			}
			NativeLibWrapper.cleanup(this._h_module);
			// Resetting to -1 lets initialize load again and makes a second destroy do nothing.
			this._h_module = -1;
		}

		public void execStep()
		{
			NativeLibWrapper.execStep(
				this._h_module, this._plc_mem.discrete_input, this._plc_mem.coil,
				this._plc_mem.input_register, this._plc_mem.holding_register,
				this._plc_mem.general_register);
		}

		/// <summary>
		/// The caller sizes and owns these arrays; they go to the native side as given, with the
		/// loaded id, and the DataStore is not involved.
		/// </summary>
		public void getRequiredReadRegisters(byte[] di, byte[] coil, byte[] ir, byte[] hr, byte[] genr)
		{
			NativeLibWrapper.getRequiredReadRegisters(
				this._h_module, di, coil, ir, hr, genr);
		}

		public void getRequiredWriteRegisters(byte[] di, byte[] coil, byte[] ir, byte[] hr, byte[] genr)
		{
			NativeLibWrapper.getRequiredWriteRegisters(
				this._h_module, di, coil, ir, hr, genr);
		}

		public string getName()
		{
			return this._name;
		}

		/// <summary>
		/// None of the read, write or execStep methods take this lock themselves, so callers wrap
		/// them between lock_mem and unlock_mem on the same thread; Monitor.Exit throws if that
		/// thread does not hold the lock.
		/// </summary>
		public void lock_mem()
		{
			System.Threading.Monitor.Enter(_plc_mem);
		}

		public void unlock_mem()
		{
			System.Threading.Monitor.Exit(_plc_mem);
		}

		public byte[] readCoils(int start_address, int end_address)
		{
			// Both bounds are inclusive: start 10 and end 12 give size 3 and copy indices 10, 11
			// and 12. An end one below start yields an empty array, and an address outside the
			// store throws IndexOutOfRangeException.
			var size = end_address - start_address + 1;
			var fetched = new byte[size];

			for (int i = 0; i < size; i++)
				fetched[i] = this._plc_mem.coil[i + start_address];

			return fetched;
		}

		public byte[] readDiscreteInputs(int start_address, int end_address)
		{
			var size = end_address - start_address + 1;
			var fetched = new byte[size];

			for (int i = 0; i < size; i++)
				fetched[i] = this._plc_mem.discrete_input[i + start_address];

			return fetched;
		}

		public ushort[] readHoldingRegisters(int start_address, int end_address)
		{
			var size = end_address - start_address + 1;
			var fetched = new ushort[size];

			for (int i = 0; i < size; i++)
				fetched[i] = this._plc_mem.holding_register[i + start_address];

			return fetched;
		}

		public ushort[] readInputRegisters(int start_address, int end_address)
		{
			var size = end_address - start_address + 1;
			var fetched = new ushort[size];

			for (int i = 0; i < size; i++)
				fetched[i] = this._plc_mem.input_register[i + start_address];

			return fetched;
		}

		public byte[] readExceptionStatusCoils(int start_address, int end_address)
		{
			var size = end_address - start_address + 1;
			var fetched = new byte[size];

			for (int i = 0; i < size; i++)
				fetched[i] = this._plc_mem.exception_status_coil[i + start_address];

			return fetched;
		}

		public byte[] readDiagnosticRegisters(int start_address, int end_address)
		{
			var size = end_address - start_address + 1;
			var fetched = new byte[size];

			for (int i = 0; i < size; i++)
				fetched[i] = this._plc_mem.diagnostic_register[i + start_address];

			return fetched;
		}

		public ushort readCounter(int address)
		{
			return this._plc_mem.counter[address];
		}

		public double[] readGeneralRegisters(int start_address, int end_address)
		{
			var size = end_address - start_address + 1;
			var fetched = new double[size];

			for (int i = 0; i < size; i++)
				fetched[i] = this._plc_mem.general_register[i + start_address];

			return fetched;
		}

		/// <summary>
		/// Copies values into consecutive slots from start_address. An empty array writes nothing,
		/// and a slot past the end throws after the earlier slots are already written.
		/// </summary>
		public void writeCoils(int start_address, byte[] values)
		{
			for (var i = 0; i < values.Length; i++)
			{
				this._plc_mem.coil[i + start_address] = values[i];
			}
		}

		public void writeDiscreteInputs(int start_address, byte[] values)
		{
			for (var i = 0; i < values.Length; i++)
			{
				this._plc_mem.discrete_input[i + start_address] = values[i];
			}
		}

		public void writeInputRegisters(int start_address, ushort[] values)
		{
			for (var i = 0; i < values.Length; i++)
			{
				this._plc_mem.input_register[i + start_address] = values[i];
			}
		}

		public void writeHoldingRegisters(int start_address, ushort[] values)
		{
			for (var i = 0; i < values.Length; i++)
			{
				this._plc_mem.holding_register[i + start_address] = values[i];
			}
		}

		public void writeDiagnosticRegisters(int start_address, byte[] values)
		{
			for (var i = 0; i < values.Length; i++)
			{
				this._plc_mem.diagnostic_register[i + start_address] = values[i];
			}
		}

		public void writeCounter(int address, ushort value)
		{
			this._plc_mem.counter[address] = value;
		}

		public void writeGeneralRegisters(int start_address, double[] values)
		{
			for (var i = 0; i < values.Length; i++)
			{
				this._plc_mem.general_register[i + start_address] = values[i];
			}
		}
	}
}
