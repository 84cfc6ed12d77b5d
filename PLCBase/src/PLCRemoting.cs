/*
 * Remote entry point published by initRemotingServer: every method passes its arguments unchanged
 * to the method of the same name on the PLCRemotingSV singleton and returns its result. The type
 * is registered in SingleCall mode, so remoting builds a new instance for each call. The class
 * keeps no fields, so all memory and counters live in the singleton across calls. Deriving from
 * MarshalByRefObject makes clients hold a proxy, so the calls run in the server process rather
 * than on a copy.
 */
using System;

public class PLCRemoting : MarshalByRefObject, IPLCRemoting
{
	/// <summary>
	/// Remoting uses this public parameterless constructor to create each per-call instance.
	/// </summary>
	public PLCRemoting() { }

	public byte[] readCoils(string plc_name, int start_address, int end_address)
	{
		return PLCBase.PLCRemotingSV.instance.readCoils(plc_name, start_address, end_address);
	}

	public byte[] readDiscreteInputs(string plc_name, int start_address, int end_address)
	{
		return PLCBase.PLCRemotingSV.instance.readDiscreteInputs(plc_name, start_address, end_address);
	}

	public ushort[] readHoldingRegisters(string plc_name, int start_address, int end_address)
	{
		return PLCBase.PLCRemotingSV.instance.readHoldingRegisters(plc_name, start_address, end_address);
	}

	public ushort[] readInputRegisters(string plc_name, int start_address, int end_address)
	{
		return PLCBase.PLCRemotingSV.instance.readInputRegisters(plc_name, start_address, end_address);
	}		

	public byte[] readExceptionStatusCoils(string plc_name, int start_address, int end_address)
	{
		return PLCBase.PLCRemotingSV.instance.readExceptionStatusCoils(plc_name, start_address, end_address);
	}

	public byte[] readDiagnosticRegisters (string plc_name, int start_address, int end_address)
	{
		return PLCBase.PLCRemotingSV.instance.readDiagnosticRegisters(plc_name, start_address, end_address);
	}

	/// <summary>
	/// A missing PLC shows up here as 0, not as null or an exception.
	/// </summary>
	public ushort readCounter (string plc_name, int address)
	{
		return PLCBase.PLCRemotingSV.instance.readCounter(plc_name, address);
	}

	public double[] readGeneralRegisters (string plc_name, int start_address, int end_address)
	{
		return PLCBase.PLCRemotingSV.instance.readGeneralRegisters(plc_name, start_address, end_address);
	}

	public void writeCoils (string plc_name, int start_address, byte[] values)
	{
		PLCBase.PLCRemotingSV.instance.writeCoils(plc_name, start_address, values);
	}

	public void writeHoldingRegisters (string plc_name, int start_address, ushort[] values)
	{
		PLCBase.PLCRemotingSV.instance.writeHoldingRegisters(plc_name, start_address, values);
	}
	
	public void writeDiagnosticRegisters (string plc_name, int start_address, byte[] values)
	{
		PLCBase.PLCRemotingSV.instance.writeDiagnosticRegisters(plc_name, start_address, values);
	}
	
	public void writeCounter (string plc_name, int address, ushort value)
	{
		PLCBase.PLCRemotingSV.instance.writeCounter(plc_name, address, value);
	}
	
	public void writeGeneralRegisters (string plc_name, int start_address, double[] values)
	{
		PLCBase.PLCRemotingSV.instance.writeGeneralRegisters(plc_name, start_address, values);
	}
}
