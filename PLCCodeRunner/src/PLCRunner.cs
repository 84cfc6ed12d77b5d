/*
 * Holds one PLC's memory and log, loads a source file and passes its text to PLCCodeHandler, then
 * runs one step per execStep call while holding the memory's monitor. Outside callers copy data in
 * and out through range-checked read and write methods. These methods take no lock themselves, so
 * lock_mem and unlock_mem let a caller take the same monitor and keep a group of accesses from
 * interleaving with a step. The expected order is: constructor, then initialize once, then
 * repeated execStep, then destroy, after which initialize may be called again.
 */
using System.IO;
using PLCBase;

namespace PLCCodeRunner
{
	public class PLCRunner : IPLCRunner
	{

		private PLCCodeHandler	_plc_handler = null;
		private DataStore		_plc_mem = null;
		private string			_name = "";

		public 						PLCRunner( string name, int idx )
		{
			_name =	name;

			_plc_mem	= new DataStore( 1000, 1000, 1000, 1000, 1000 );

			// For example, the name "Tank1" gives the log path "./PLC_Tank1.log".
			string log_file_name = "./PLC_" + name + ".log";

			MessageLogger.instance.initialize( log_file_name  );
		}

		public bool					initialize( string file_name )
		{


			// A second initialize without destroy in between is refused.
			if ( null != _plc_handler )
				return false;

			// File.Open throws when the file cannot be opened, and that exception is not caught
			// here.
			StreamReader reader = new StreamReader( File.Open(file_name,FileMode.Open) );

			if ( null == reader )
				return false;
            string file_content = reader.ReadToEnd();
			reader.Close();

			_plc_handler = new PLCCodeHandler();

			if ( ! _plc_handler.initialize( file_content, _plc_mem ) )
			{
				// Clearing the handler lets a later initialize retry, and it makes execStep do
				// nothing in the meantime.
				_plc_handler =	null;
				return false;
			}
			return true;

		}

		public void 				destroy( )
		{

			if ( null != _plc_handler )
			{
				_plc_handler.destroy();
				_plc_handler = null;
			}

		}

		public void					execStep()
		{
			if ( null == _plc_handler )
				return;

			// This is the same monitor that lock_mem takes, so an outside caller holding it blocks
			// the step.
			lock( _plc_mem )
			{
				_plc_handler.execStep( _plc_mem );
			}
		}

	
		public string getName()
		{
			return _name;
		}


		/// <summary>
		/// Under Monitor rules, this must be paired with unlock_mem on the same thread.
		/// </summary>
		public void lock_mem()
		{
			System.Threading.Monitor.Enter( _plc_mem );
		}

		public void unlock_mem()
		{
			System.Threading.Monitor.Exit( _plc_mem );
		}

		/// <summary>
		/// Count is a long so that start_address + count cannot overflow int. For example, start
		/// 998, count 3 and length 1000 give 1001 &gt; 1000, which throws. A count of 0 passes.
		/// </summary>
		private static void checkRange( int start_address, long count, int length )
		{
			if ( start_address < 0 || count < 0 || start_address + count > length )
				throw new System.ArgumentOutOfRangeException( "start_address" );
		}

		public byte[]	readCoils( int start_address, int end_address )
		{
			// The end address is inclusive: start 10 and end 12 give a count of 3. An end one
			// below start gives an empty array, and any lower end gives a negative count, which
			// throws.
			checkRange( start_address, (long)end_address - start_address + 1, _plc_mem.coil.Length );
			int num = end_address - start_address + 1;
			byte[] coils = new byte[ num ];
			for( int i = 0; i < num; i++ )
				coils[i] = _plc_mem.coil[ i + start_address ];
			return coils;
		}

		public byte[]	readDiscreteInputs( int start_address, int end_address )
		{
			checkRange( start_address, (long)end_address - start_address + 1, _plc_mem.discrete_input.Length );
			int num = end_address - start_address + 1;
			byte[] discrete_inputs = new byte[ num ];
			for( int i = 0; i < num; i++ )
			    discrete_inputs[i] = _plc_mem.discrete_input[ i + start_address ];

			return discrete_inputs;
		}

		public ushort[]	readHoldingRegisters( int start_address, int end_address )
		{
			checkRange( start_address, (long)end_address - start_address + 1, _plc_mem.holding_register.Length );
			int num = end_address - start_address + 1;
			ushort[] holding_registers = new ushort[ num ];
			for( int i = 0; i < num; i++ )
				holding_registers[i] = _plc_mem.holding_register[ i + start_address ];

			return holding_registers;
		}

		public ushort[]	readInputRegisters( int start_address, int end_address )
		{
			checkRange( start_address, (long)end_address - start_address + 1, _plc_mem.input_register.Length );
			int num = end_address - start_address + 1;
			ushort[] input_registers = new ushort[ num ];
			for( int i = 0; i < num; i++ )
				input_registers[i] = _plc_mem.input_register[ i + start_address ];
            return input_registers;
		}

		public byte[]	readExceptionStatusCoils( int start_address, int end_address )
		{
			checkRange( start_address, (long)end_address - start_address + 1, _plc_mem.exception_status_coil.Length );
			int num = end_address - start_address + 1;
			byte[] exceptions = new byte[ num ];
			for( int i = 0; i < num; i++ )
				exceptions[i] = _plc_mem.exception_status_coil[ i + start_address ];
            return exceptions;
		}

		/// <summary>
		/// Diagnostic registers are copied out as bytes, not as ushorts.
		/// </summary>
		public byte[]	readDiagnosticRegisters( int start_address, int end_address )
		{
			checkRange( start_address, (long)end_address - start_address + 1, _plc_mem.diagnostic_register.Length );
			int num = end_address - start_address + 1;
			byte[] diag_regs = new byte[ num ];
			for( int i = 0; i < num; i++ )
				diag_regs[i] = _plc_mem.diagnostic_register[ i + start_address ];
            return diag_regs;
		}

		/// <summary>
		/// Unlike the range reads, this uses no checkRange and relies on array indexing to reject a
		/// bad address.
		/// </summary>
		public ushort	readCounter( int address )
		{
			return _plc_mem.counter[ address ];
		}

		public double[]	readGeneralRegisters( int start_address, int end_address )
		{
			checkRange( start_address, (long)end_address - start_address + 1, _plc_mem.general_register.Length );
			int num = end_address - start_address + 1;
			double[] gen_regs = new double[ num ];
			for( int i = 0; i < num; i++ )
				gen_regs[i] = _plc_mem.general_register[ i + start_address ];
			return gen_regs;
		}

		/// <summary>
		/// The write starts at start_address and covers values.Length entries, so the whole array
		/// must fit. A null array throws when its length is read.
		/// </summary>
		public void			 writeCoils(int start_address, byte[] values)
		{
			checkRange( start_address, values.Length, _plc_mem.coil.Length );
			for( int i = 0; i < values.Length; i++ )
			{
				_plc_mem.coil[ i + start_address ] = values[i];
			}
		}

		public void	writeDiscreteInputs( int start_address, byte[] values )
		{
		}

		public void	writeInputRegisters( int start_address, ushort[] values )
		{
			checkRange( start_address, values.Length, _plc_mem.input_register.Length );
			for( int i = 0; i < values.Length; i++ )
			{
				_plc_mem.input_register[ i + start_address ] = values[i];
			}
		}


		public void	writeHoldingRegisters( int start_address, ushort[] values )
		{
			checkRange( start_address, values.Length, _plc_mem.holding_register.Length );
			for( int i = 0; i < values.Length; i++ )
			{
				_plc_mem.holding_register[ i + start_address ] = values[i];
			}
		}

		public void writeDiagnosticRegisters( int start_address, byte[] values )
		{
			checkRange( start_address, values.Length, _plc_mem.diagnostic_register.Length );
			for( int i = 0; i < values.Length; i++ )
			{
				_plc_mem.diagnostic_register[ i + start_address ] = values[i];
			}
		}

		public void	writeCounter( int address, ushort value )
		{
			// As with readCounter, only array indexing checks the address.
			_plc_mem.counter[ address ] = value;
		}

		public void	writeGeneralRegisters( int start_address, double[] values )
		{
			// General registers hold doubles, and the compiled code also receives them in its
			// calls.
			checkRange( start_address, values.Length, _plc_mem.general_register.Length );
			for( int i = 0; i < values.Length; i++ )
			{
				_plc_mem.general_register[ i + start_address ] = values[i];
			}
		}

	}
}
