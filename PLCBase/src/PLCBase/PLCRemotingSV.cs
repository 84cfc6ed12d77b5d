/*
 * Serves the memory of registered PLC runners over a TCP remoting channel and keeps a request
 * counter for each PLC. initRemotingServer sizes the counters and publishes the PLCRemoting type.
 * Each incoming call on that type lands in one of the read or write methods here. Those methods
 * pick a runner from the list filled by registerInstance, bracket the access with the runner's
 * lock_mem and unlock_mem, and log an error when nothing is found. When _stat_plc_count is
 * positive the server works in a counting mode: most calls go to the first registered runner, and
 * plc_name is read as a 1-based number that selects a counter. getMissedCountWithReset and
 * resetCounters read and clear those counters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

namespace PLCBase
{
	public class PLCRemotingSV
	{
		/// <summary>
		/// Request tally for one PLC; only ctr is read or written in this class.
		/// </summary>
		private struct STATISTICS
		{
			public string plc_name;
			public int ctr;
		}

		private static PLCRemotingSV _plc_rem = new PLCRemotingSV();
		/// <summary>
		/// Must be set before initRemotingServer, because that call sizes the counter array from
		/// it; a value of zero or less disables counting and selects runners by name only.
		/// </summary>
		public static int _stat_plc_count = 0;
		private List<IPLCRunner> _lst_plc_instances = null;
		private STATISTICS [] _stat = null;

		public PLCRemotingSV()
		{
			_lst_plc_instances = new List<IPLCRunner>();
		}

		public static PLCRemotingSV instance
		{
			get
			{
				return _plc_rem;
			}
		}

		/// <summary>
		/// With a count of 3 the array gets three entries, all at 0, addressed later as plc_name
		/// "1" to "3". SingleCall mode creates a fresh PLCRemoting for every remote call, so no
		/// state lives in that object; all of it stays in this singleton.
		/// </summary>
		public void initRemotingServer(int port)
		{
			if (_stat_plc_count > 0)
			{
				_stat = new STATISTICS[_stat_plc_count];
				for (int i = 0; i < _stat_plc_count; i++)
				{
					_stat[i].ctr = 0;
				}
			}

			IDictionary prop = new Hashtable();
			prop["port"] = port;
			prop["name"] = "channelBase";
			// The memory is served without authentication, so only this machine may connect.
			prop["rejectRemoteRequests"] = true;

			TcpChannel tcp_channel = new TcpChannel(prop, null, null);
            ChannelServices.RegisterChannel(tcp_channel, false);

			// Type.GetType with a bare name searches the calling assembly and mscorlib for a type
			// that has no namespace, which matches the global PLCRemoting class.
			Type service_type = Type.GetType("PLCRemoting");
			
			RemotingConfiguration.RegisterWellKnownServiceType(service_type, "PLCMemoryRemoting", WellKnownObjectMode.SingleCall);
		}

		/// <summary>
		/// Runners are kept in registration order, and that order decides which runner answers in
		/// counting mode.
		/// </summary>
		public void registerInstance(IPLCRunner plc)
		{
			_lst_plc_instances.Add(plc);
		}

		/// <summary>
		/// Counts the PLCs that received no counted read since the last reset, then sets every
		/// counter to zero. Example: counters {5, 0, 2} return 1 and leave {0, 0, 0}. When counting
		/// is off the result is 0.
		/// </summary>
		public int getMissedCountWithReset()
		{
			int mc = 0;
			if (_stat_plc_count > 0)
			{
				// Locking on the array makes this scan and the increments in the read methods take
				// turns.
				lock (_stat)
				{
					for (int i = 0; i < _stat_plc_count; i++)
					{
						if (_stat[i].ctr <= 0)
						{
							mc++;
						}
						_stat[i].ctr = 0;
					}
				}
			}
			return mc;
		}

		public void resetCounters()
		{
			if (_stat_plc_count > 0)
			{
				lock (_stat)
				{
					for (int i = 0; i < _stat_plc_count; i++)
					{
						_stat[i].ctr = 0;
					}
				}
			}
		}

		/// <summary>
		/// In counting mode the name must parse as an integer from 1 to _stat_plc_count, or
		/// int.Parse or the array index throws before any memory is read; the name "2" increments
		/// _stat[1].
		/// </summary>
		public byte[] readCoils(string plc_name, int start_address, int end_address)
		{
			if (_stat_plc_count > 0)
			{
				int plc_id = int.Parse(plc_name);
				lock (_stat)
				{
					_stat[plc_id-1].ctr ++;
				}
			}
				
			byte [] b = null;
			// In counting mode the first runner in the list answers regardless of plc_name;
			// otherwise the first runner whose getName equals plc_name exactly answers. The
			// finally releases the runner's memory lock even if the read throws.
			foreach (IPLCRunner plc in _lst_plc_instances)
			{
				if (_stat_plc_count > 0)
				{
					plc.lock_mem();
					try { b = plc.readCoils(start_address, end_address); }
					finally { plc.unlock_mem(); }
					break;
				}
				if (plc.getName() == plc_name)
				{
					plc.lock_mem();
					try { b = plc.readCoils(start_address, end_address); }
					finally { plc.unlock_mem(); }
					break;
				}
			}

			// A null result is logged as not found, whether no runner matched, the list is empty
			// or the runner itself returned null; the caller still gets null.
			if (null == b)
			{
				MessageLogger.instance.logErrorMessage("Remoting: Unable to find PLC instance in list (for read coils op): " + plc_name);
			}

			return b;
		}
	
		public byte[] readDiscreteInputs(string plc_name, int start_address, int end_address)
		{
			if (_stat_plc_count > 0)
			{
				int plc_id = int.Parse(plc_name);
				lock (_stat)
				{
					_stat[plc_id-1].ctr ++;
				}
			}

			byte [] b = null;
			foreach (IPLCRunner plc in _lst_plc_instances)
			{
				if (_stat_plc_count > 0)
				{
					plc.lock_mem();
					try { b = plc.readDiscreteInputs(start_address, end_address); }
					finally { plc.unlock_mem(); }
					break;
				}
				if (plc.getName() == plc_name)
				{
					plc.lock_mem();
					try { b = plc.readDiscreteInputs(start_address, end_address); }
					finally { plc.unlock_mem(); }
					break;
				}
			}

			if (null == b)
			{
				MessageLogger.instance.logErrorMessage("Remoting: Unable to find PLC instance in list (for read DI op): " + plc_name);
			}

			return b;
		}

		/// <summary>
		/// Uses the same counting and lookup as readCoils, and logs a start entry and an end entry
		/// around the work.
		/// </summary>
		public ushort[] readHoldingRegisters(string plc_name, int start_address, int end_address)
		{
			MessageLogger.instance.logMessage("readHoldingRegisters - start");

			if (_stat_plc_count > 0)
			{
				int plc_id = int.Parse(plc_name);
				lock (_stat)
				{
					_stat[plc_id-1].ctr ++;
				}
			}

			ushort [] b = null;
			foreach (IPLCRunner plc in _lst_plc_instances)
			{
				if (_stat_plc_count > 0)
				{
					plc.lock_mem();
					try { b = plc.readHoldingRegisters(start_address, end_address); }
					finally { plc.unlock_mem(); }
					break;
				}
				if (plc.getName() == plc_name)
				{
					plc.lock_mem();
					try { b = plc.readHoldingRegisters(start_address, end_address); }
					finally { plc.unlock_mem(); }
					break;
				}
			}

			if (null == b)
			{
				MessageLogger.instance.logErrorMessage("Remoting: Unable to find PLC instance in list (for read HR op): " + plc_name);
			}
			
			MessageLogger.instance.logMessage("readHoldingRegisters - end");

			return b;
		}

		public ushort[] readInputRegisters(string plc_name, int start_address, int end_address)
		{
			if (_stat_plc_count > 0)
			{
				int plc_id = int.Parse(plc_name);
				lock (_stat)
				{
					_stat[plc_id-1].ctr ++;
				}
			}

			ushort [] b = null;
			foreach (IPLCRunner plc in _lst_plc_instances)
			{
				if (_stat_plc_count > 0)
				{
					plc.lock_mem();
					try { b = plc.readInputRegisters(start_address, end_address); }
					finally { plc.unlock_mem(); }
					break;
				}
				if (plc.getName() == plc_name)
				{
					plc.lock_mem();
					try { b = plc.readInputRegisters(start_address, end_address); }
					finally { plc.unlock_mem(); }
					break;
				}
			}

			if (null == b)
			{
				MessageLogger.instance.logErrorMessage("Remoting: Unable to find PLC instance in list (for read IR op): " + plc_name);
			}

			return b;
		}

		/// <summary>
		/// Unlike the coil and register reads, this one neither counts nor uses counting mode: it
		/// always matches by name.
		/// </summary>
		public byte[] readExceptionStatusCoils(string plc_name, int start_address, int end_address)
		{
			byte [] b = null;
			foreach (IPLCRunner plc in _lst_plc_instances)
			{
				if (plc.getName() == plc_name)
				{
					plc.lock_mem();
					try { b = plc.readExceptionStatusCoils(start_address, end_address); }
					finally { plc.unlock_mem(); }
					break;
				}
			}

			if (null == b)
			{
				MessageLogger.instance.logErrorMessage("Remoting: Unable to find PLC instance in list (for read ES op): " + plc_name);
			}

			return b;
		}

		/// <summary>
		/// Matches by name only, like readExceptionStatusCoils.
		/// </summary>
		public byte[] readDiagnosticRegisters (string plc_name, int start_address, int end_address)
		{
			byte [] b = null;
			foreach (IPLCRunner plc in _lst_plc_instances)
			{
				if (plc.getName() == plc_name)
				{
					plc.lock_mem();
					try { b = plc.readDiagnosticRegisters(start_address, end_address); }
					finally { plc.unlock_mem(); }
					break;
				}
			}

			if (null == b)
			{
				MessageLogger.instance.logErrorMessage("Remoting: Unable to find PLC instance in list (for read DR op): " + plc_name);
			}

			return b;
		}

		/// <summary>
		/// Returns 0 when no runner matches, which the caller cannot tell apart from a counter that
		/// holds 0; the found flag only drives the error log.
		/// </summary>
		public ushort readCounter (string plc_name, int address)
		{
			ushort b = 0;
			bool found = false;
			foreach (IPLCRunner plc in _lst_plc_instances)
			{
				if (plc.getName() == plc_name)
				{
					plc.lock_mem();
					try { b = plc.readCounter(address); }
					finally { plc.unlock_mem(); }
					found = true;
					break;
				}
			}

			if (false == found)
			{
				MessageLogger.instance.logErrorMessage("Remoting: Unable to find PLC instance in list (for read CTR op): " + plc_name);
			}

			return b;
		}

		/// <summary>
		/// Uses the same counting and lookup as readCoils, for the double-valued general registers.
		/// </summary>
		public double[] readGeneralRegisters (string plc_name, int start_address, int end_address)
		{
			MessageLogger.instance.logMessage("readGeneralRegisters - start");

			if (_stat_plc_count > 0)
			{
				int plc_id = int.Parse(plc_name);
				lock (_stat)
				{
					_stat[plc_id-1].ctr ++;
				}
			}
			
			double [] b = null;
			foreach (IPLCRunner plc in _lst_plc_instances)
			{
				if (_stat_plc_count > 0)
				{
					plc.lock_mem();
					try { b = plc.readGeneralRegisters(start_address, end_address); }
					finally { plc.unlock_mem(); }
					break;
				}

				if (plc.getName() == plc_name)
				{
					plc.lock_mem();
					try { b = plc.readGeneralRegisters(start_address, end_address); }
					finally { plc.unlock_mem(); }
					break;
				}
			}
			
			if (null == b)
			{
				MessageLogger.instance.logErrorMessage("Remoting: Unable to find PLC instance in list (for read GEN op): " + plc_name);
			}
			
			MessageLogger.instance.logMessage("readGeneralRegisters - end");

			return b;
		}

		/// <summary>
		/// Writes are never counted, but in counting mode they still go to the first registered
		/// runner. Here found becomes true as soon as a runner is used, since there is no result to
		/// test for null.
		/// </summary>
		public void writeCoils(string plc_name, int start_address, byte[] values)
		{
			bool found = false;
			foreach (IPLCRunner plc in _lst_plc_instances)
			{
				if (_stat_plc_count > 0)
				{
					plc.lock_mem();
					try { plc.writeCoils(start_address, values); }
					finally { plc.unlock_mem(); }
					found = true;
					break;
				}
				if (plc.getName() == plc_name)
				{
					plc.lock_mem();
					try { plc.writeCoils(start_address, values); }
					finally { plc.unlock_mem(); }
					found = true;
					break;
				}
			}

			if (false == found)
			{
				MessageLogger.instance.logErrorMessage("Remoting: Unable to find PLC instance in list (for write coils op): " + plc_name);
			}
		}

		public void writeHoldingRegisters(string plc_name, int start_address, ushort[] values)
		{
			MessageLogger.instance.logMessage("writeHoldingRegisters - start");

			bool found = false;
			foreach (IPLCRunner plc in _lst_plc_instances)
			{
				if (_stat_plc_count > 0)
				{
					plc.lock_mem();
					try { plc.writeHoldingRegisters(start_address, values); }
					finally { plc.unlock_mem(); }
					found = true;
					break;
				}
				if (plc.getName() == plc_name)
				{
					plc.lock_mem();
					try { plc.writeHoldingRegisters(start_address, values); }
					finally { plc.unlock_mem(); }
					found = true;
					break;
				}
			}

			if (false == found)
			{
				MessageLogger.instance.logErrorMessage("Remoting: Unable to find PLC instance in list (for write HR op): " + plc_name);
			}

			MessageLogger.instance.logMessage("writeHoldingRegisters - end");
		}

		/// <summary>
		/// Diagnostic and counter writes always match by name, even in counting mode.
		/// </summary>
		public void writeDiagnosticRegisters(string plc_name, int start_address, byte[] values)
		{
			bool found = false;
			foreach (IPLCRunner plc in _lst_plc_instances)
			{
				if (plc.getName() == plc_name)
				{
					plc.lock_mem();
					try { plc.writeDiagnosticRegisters(start_address, values); }
					finally { plc.unlock_mem(); }
					found = true;
					break;
				}
			}
			
			if (false == found)
			{
				MessageLogger.instance.logErrorMessage("Remoting: Unable to find PLC instance in list (for write DIAGR op): " + plc_name);
			}
		}

		public void writeCounter (string plc_name, int address, ushort value)
		{
			bool found = false;
			foreach (IPLCRunner plc in _lst_plc_instances)
			{
				if (plc.getName() == plc_name)
				{
					plc.lock_mem();
					try { plc.writeCounter(address, value); }
					finally { plc.unlock_mem(); }
					found = true;
					break;
				}
			}

			if (false == found)
			{
				MessageLogger.instance.logErrorMessage("Remoting: Unable to find PLC instance in list (for write CTR op): " + plc_name);
			}
		}

		/// <summary>
		/// Follows writeCoils: the first runner in counting mode, and a name match otherwise.
		/// </summary>
		public void writeGeneralRegisters (string plc_name, int start_address, double[] values)
		{		
			bool found = false;
			foreach (IPLCRunner plc in _lst_plc_instances)
			{
				if (_stat_plc_count > 0)
				{
					plc.lock_mem();
					try { plc.writeGeneralRegisters(start_address, values); }
					finally { plc.unlock_mem(); }
					found = true;
					break;
				}

				if (plc.getName() == plc_name)
				{
					plc.lock_mem();
					try { plc.writeGeneralRegisters(start_address, values); }
					finally { plc.unlock_mem(); }
					found = true;
					break;
				}
			}

			if (false == found)
			{
				MessageLogger.instance.logErrorMessage("Remoting: Unable to find PLC instance in list (for write GEN op): " + plc_name);
			}
		}

	}
}
