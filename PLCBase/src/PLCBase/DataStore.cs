/*
 * Holds one PLC's memory image: discrete inputs and coils stored one byte per bit, input and
 * holding registers as 16-bit words, and double-valued general registers, plus fixed-size
 * exception-status, diagnostic and counter arrays. The constructor sizes each area from its count
 * and fills it with a default value. The properties hand out the live arrays, so callers read and
 * write the memory in place rather than through copies.
 */
namespace PLCBase
{
	public class DataStore
	{
		public const int num_exception_status_coils = 8;
		public const int num_diagnostic_register_bits = 16;
		public const int num_counters = 9;
		/// <summary>
		/// 65536 is the number of addresses a 16-bit register address can reach, 0 through 65535.
		/// </summary>
		public const int max_registers = 65536;

		/// <summary>
		/// Nine labels, one per counter slot.
		/// </summary>
		public static readonly string[] counters_meaning =
		{
			"Bus Message Counter",
			"Bus Communication Error Counter",
			"Bus Exception Error Counter",
			"Slave Message Counter",
			"Slave No Response Counter",
			"Slave NAK Counter",
			"Slave Busy Counter",
			"Overrun Counter",
			"Event Counter"
		};

		int _num_discrete_inputs;
		int _num_coils;
		int _num_input_registers;
		int _num_holding_registers;
		int _num_general_registers;
		byte _discrete_input_default_value;
		byte _coils_default_value;
		ushort _input_registers_default_value;
		ushort _holding_registers_default_value;
		double _gen_registers_default_value;
		byte [] _discrete_input;
		byte [] _coil;
		ushort [] _input_register;
		ushort [] _holding_register;
		double [] _general_reg;
		byte [] _exception_status_coil;
		byte [] _diagnostic_register;
		ushort [] _counter;

		/// <summary>
		/// The defaults are set before the init calls because each fill loop reads them. A new
		/// store therefore starts with every discrete input and coil at 1 and every input and
		/// holding register at 0. The general-register default is not assigned here, so general
		/// registers start at 0.0. A zero count gives an empty array, and a negative count throws
		/// when the array is allocated.
		/// </summary>
		public DataStore (int n_di, int n_co, int n_ir, int n_hr, int n_genr)
		{
			_num_discrete_inputs = n_di;
			_num_coils = n_co;
			_num_input_registers = n_ir;
			_num_holding_registers = n_hr;
			_num_general_registers = n_genr;
			_discrete_input_default_value = 1;
			_coils_default_value = 1;
			_input_registers_default_value = 0;
			_holding_registers_default_value = 0;

			initRegisters();
			initDiagnostic();
			initCounters();
			
			initGeneralRegisters();
		}
		
		void initRegisters()
		{
			this.initDiscreteInputs();
			this.initCoils();
			this.initInputRegisters();
			this.initHoldingRegisters();
		}
		
		void initDiscreteInputs()
		{
			_discrete_input = new byte[_num_discrete_inputs];
			for (int i = 0; i < _num_discrete_inputs; i++)
				_discrete_input[i] = _discrete_input_default_value;
		}
		
		void initCoils()
		{
			_coil = new byte[_num_coils];
			for(int j = 0; j < _num_coils; j++)
				_coil[j] = _coils_default_value;
		}
		
		void initInputRegisters()
		{
			_input_register = new ushort[_num_input_registers];
			for(int k = 0; k < _num_input_registers; k++)
				_input_register[k] = _input_registers_default_value;
		}
		
		void initHoldingRegisters()
		{
			_holding_register = new ushort[_num_holding_registers];
			for(int l = 0; l < _num_holding_registers; l++)
				_holding_register[l] = _holding_registers_default_value;	
		}
		
		void initGeneralRegisters()
		{
			_general_reg = new double[_num_general_registers];
			for(int l = 0; l < _num_general_registers; l++)
				_general_reg[l] = _gen_registers_default_value;	
		}
		
		void initDiagnostic()
		{
			// Exception-status coils and diagnostic bits are always cleared to 0, independent of
			// the default-value properties.
			this._exception_status_coil = new byte[num_exception_status_coils];
			this._diagnostic_register = new byte[num_diagnostic_register_bits];
			
			for (int i = 0; i < num_exception_status_coils; i++)
			{
				this._exception_status_coil[i] = 0;
			}
			for (int i = 0; i < num_diagnostic_register_bits; i++)
			{
				this._diagnostic_register[i] = 0;
			}
		}

		void initCounters()
		{
			// Each counter starts at its own index, so counter 0 reads 0 and counter 8 reads 8.
			_counter = new ushort[num_counters];
			for (int i = 0; i < num_counters; i++)
				_counter[i] = (ushort)i;
		}

		public int num_discrete_inputs
		{
			get
			{
				return _num_discrete_inputs;
			}
		}

		public int num_coils
		{
			get
			{
				return _num_coils;
			}
		}

		public int num_input_registers
		{
			get
			{
				return _num_input_registers;
			}
		}

		public int num_holding_registers
		{
			get
			{
				return _num_holding_registers;
			}
		}

		/// <summary>
		/// Changing a default after construction does not touch arrays that are already allocated.
		/// </summary>
		public byte discrete_input_default_value
		{
			get
			{
				return _discrete_input_default_value;
			}
			set
			{
				_discrete_input_default_value = value;
			}
		}

		public byte coils_default_value
		{
			get
			{
				return _coils_default_value;
			}
			set
			{
				_coils_default_value = value;
			}
		}

		public ushort input_registers_default_value
		{
			get
			{
				return _input_registers_default_value;
			}
			set
			{
				_input_registers_default_value = value;
			}
		}

		public ushort holding_registers_default_value
		{
			get
			{
				return _holding_registers_default_value;
			}
			set
			{
				_holding_registers_default_value = value;
			}
		}

		/// <summary>
		/// The setters swap in the caller's array as is, without checking its length, while the
		/// count properties keep their constructor values.
		/// </summary>
		public byte [] discrete_input
		{
			get
			{
				return _discrete_input;
			}
			set
			{
				_discrete_input = value;
			}
		}

		public byte [] coil
		{
			get
			{
				return _coil;
			}
			set
			{
				_coil = value;
			}
		}

		public ushort [] input_register
		{
			get
			{
				return _input_register;
			}
			set
			{
				_input_register = value;
			}
		}

		public ushort [] holding_register
		{
			get
			{
				return _holding_register;
			}
			set
			{
				_holding_register = value;
			}
		}

		public double [] general_register
		{
			get
			{
				return _general_reg;
			}
			set
			{
				_general_reg = value;
			}
		}

		public byte [] exception_status_coil
		{
			get
			{
				return _exception_status_coil;
			}
			set
			{
				_exception_status_coil = value;
			}
		}
		
		public byte [] diagnostic_register
		{
			get
			{
				return _diagnostic_register;
			}
			set
			{
				_diagnostic_register = value;
			}
		}

		public ushort [] counter
		{
			get
			{
				return _counter;
			}
			set
			{
				_counter = value;
			}
		}
	}
}
