/// <summary>
/// The contract served as PLCMemoryRemoting. plc_name selects a runner through getName, or in
/// counting mode is a 1-based numeric id. Unlike IPLCRunner it has no writes for discrete inputs or
/// input registers, so remote clients can only read those areas.
/// </summary>
public interface IPLCRemoting
{
	byte [] readCoils(string plc_name, int start_address, int end_address);
	byte [] readDiscreteInputs(string plc_name, int start_address, int end_address);
	ushort [] readHoldingRegisters(string plc_name, int start_address, int end_address);
	ushort [] readInputRegisters(string plc_name, int start_address, int end_address);
	byte [] readExceptionStatusCoils(string plc_name, int start_address, int end_address);
	byte [] readDiagnosticRegisters (string plc_name, int start_address, int end_address);
	ushort readCounter (string plc_name, int address);
	double [] readGeneralRegisters (string plc_name, int start_address, int end_address);
	void writeCoils (string plc_name, int start_address, byte [] values);
	void writeHoldingRegisters (string plc_name, int start_address, ushort [] values);
	void writeDiagnosticRegisters (string plc_name, int start_address, byte [] values);
	void writeCounter (string plc_name, int address, ushort value);
	void writeGeneralRegisters (string plc_name, int start_address, double [] values);
}

public interface IPLCRunner
{
	///<summary> Initialize the PLCRunner instance.
	///        @param[in] file_name ST program file name. </summary>
	bool initialize(string file_name);
	void destroy();
	void execStep(); //Supposed to change memory areas
	/// <summary>
	/// Should be unique among registered runners, since lookups stop at the first match.
	/// </summary>
	string getName();
	/// <summary>
	/// PLCRemotingSV wraps each single memory call in lock_mem and unlock_mem, releasing in a
	/// finally block. Implementations must therefore accept an unlock after an access that threw.
	/// </summary>
	void lock_mem();
	void unlock_mem();
	byte[] readCoils(int start_address, int end_address);
	byte[] readDiscreteInputs(int start_address, int end_address);
	ushort[] readHoldingRegisters(int start_address, int end_address);
	ushort[] readInputRegisters(int start_address, int end_address);
	byte[] readExceptionStatusCoils(int start_address, int end_address);
	byte[] readDiagnosticRegisters(int start_address, int end_address);
	ushort readCounter (int address);
	double[] readGeneralRegisters(int start_address, int end_address);

	///<summary> Write a vector of values to coils.
	///        @param[in] start_address Initial address where the values will be written.
	///        @param[in] values The vector of bytes that represent values of one bit to be written started at start_address. 0 is off and 1 is on.</summary>
	void writeCoils(int start_address, byte[] values);

	///<summary> Write a vector of values to Discrete Input registers.
	///        @param[in] start_address Initial address where the values will be written.
	///        @param[in] values The vector of bytes that represent values of one bit to be written started at start_address. 0 is off and 1 is on.</summary>
	void writeDiscreteInputs(int start_address, byte[] values);

	///<summary> Write a vector of values to Input Registers.
	///        @param[in] start_address Initial address where the values will be written.
	///        @param[in] values The vector of shorts that represent values of one word to be written started at start_address.</summary>
	void writeInputRegisters(int start_address, ushort[] values);

	///<summary> Write a vector of values to Holding Registers.
	///        @param[in] start_address Initial address where the values will be written.
	///        @param[in] values The vector of shorts that represent values of one word to be written started at start_address.</summary>
	void writeHoldingRegisters(int start_address, ushort[] values);

	///<summary> Write a vector of values to Diagnostic Registers.
	///        @param[in] start_address Initial address where the values will be written.
	///        @param[in] values The vector of bytes to be written started at start_address.</summary>
	void writeDiagnosticRegisters(int start_address, byte[] values);

	///<summary> Write a value to a specific counter.
	///        @param[in] address Address where the value will be written.
	///        @param[in] value The value to be written.</summary>
	void writeCounter(int address, ushort value);

	///<summary> Write a vector of values to General Registers.
	///        @param[in] start_address Initial address where the values will be written.
	///        @param[in] values The values to be written.</summary>
	void writeGeneralRegisters(int start_address, double[] values);
}
