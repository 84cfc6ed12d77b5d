/*
 * Wraps one IPLCRunner and drives it. initialize turns the code_type string into one of five
 * runner classes and hands it the file; only if that succeeds does it start a thread that repeats
 * lock_mem, execStep, unlock_mem and a sleep. Every other member forwards straight to the runner
 * and takes no lock itself, so code that reads or writes memory while the thread runs has to
 * bracket the access with lock_mem and unlock_mem to keep it out of a step. Calls go initialize,
 * then any forwarding member, then destroy; before initialize the runner is null.
 */
using System;
using System.Threading;

namespace calmeDor.Communication
{
    /// <summary>
    /// The PLC that ModbusSlaveComm serves: the runner that code_type names, loaded with the logic
    /// in code_param and scanned on a thread of its own every get_wait milliseconds. It is
    /// registered with the memory server under its id.
    /// </summary>
    public class PLCCode : IPLCRunner
    {
        byte _id;
        /// <summary>
        /// Milliseconds between the end of one step and the start of the next; fractions are
        /// allowed.
        /// </summary>
        double _get_wait;
        string _code_type;
        string _code_param;

        /// <summary>
        /// Null until initialize recognises code_type; it stays set even when the runner's own
        /// initialize then fails.
        /// </summary>
        IPLCRunner _runner;

        Thread _thread;
        /// <summary>
        /// destroy writes this on the caller's thread and run reads it on the scan thread; volatile
        /// makes the loop see the change rather than a cached true.
        /// </summary>
        volatile bool _should_run;

        /// <summary>
        /// Only stores its arguments; nothing is loaded and no thread starts until initialize.
        /// </summary>
        public PLCCode(IPLCRemoting remote_object, byte id, double get_wait, string code_type, string code_param)
        {
            _id = id;
            _get_wait = get_wait;
            _code_type = code_type;
            _code_param = code_param;
        }

        public bool initialize()
        {
            // code_param serves as the file the runner loads.
            return initialize(_code_param);
        }

        public bool initialize(string file_name)
        {
            // The runner's name is the id in decimal, e.g. id 1 gives "1", the same string getName
            // returns.
            string name = _id.ToString();
            switch (_code_type)
            {
                case "PLCGen":
                    _runner = new PLCGeneric.PLCGen(name, _id);
                    break;
                case "PLCRunner":
                    _runner = new PLCCodeRunner.PLCRunner(name, _id);
                    break;
                case "PLCLoader":
                    _runner = new PLCDllLoader.PLCLoader(name, _id);
                    break;
                case "PLCNativeLoader":
                    _runner = new PLCNativeLibLoader.PLCNativeLoader(name, _id);
                    break;
                case "PLCNetLoader":
                    _runner = new PLCNetDllLoader.PLCNetLoader(name, _id);
                    break;
                // An unknown code_type leaves _runner as it was and starts no thread.
                default:
                    return false;
            }

            // A runner that fails to load starts no thread, but destroy still calls its destroy.
            if (!_runner.initialize(file_name))
            {
                return false;
            }

            // Set before Start so that the loop's first check already sees true.
            _should_run = true;
            _thread = new Thread(new ThreadStart(run));
            _thread.Start();
            return true;
        }

        public void destroy()
        {
            // Cleared first so that run leaves its loop after the step and sleep in progress; Join
            // can therefore wait up to one step plus get_wait.
            _should_run = false;
            if (_thread != null)
            {
                _thread.Join();
                _thread = null;
            }
            // The runner is destroyed only after the thread has ended, so no step runs on it
            // afterwards; the null checks let destroy follow a failed initialize.
            if (_runner != null)
            {
                _runner.destroy();
            }
        }

        private void run()
        {
            while (_should_run)
            {
                // The lock covers only the step, not the sleep, so others get the memory between
                // steps. finally releases it even when execStep throws; the exception then leaves
                // run and ends the scans.
                _runner.lock_mem();
                try
                {
                    _runner.execStep();
                }
                finally
                {
                    _runner.unlock_mem();
                }
                // The scan period is the step's own time plus get_wait, not get_wait alone.
                Thread.Sleep(TimeSpan.FromMilliseconds(_get_wait));
            }
        }

        /// <summary>
        /// Unlike run, these forwarders take no lock.
        /// </summary>
        public void execStep() { _runner.execStep(); }
        public string getName() { return _id.ToString(); }
        public void lock_mem() { _runner.lock_mem(); }
        public void unlock_mem() { _runner.unlock_mem(); }
        public byte[] readCoils(int start_address, int end_address) { return _runner.readCoils(start_address, end_address); }
        public byte[] readDiscreteInputs(int start_address, int end_address) { return _runner.readDiscreteInputs(start_address, end_address); }
        public ushort[] readHoldingRegisters(int start_address, int end_address) { return _runner.readHoldingRegisters(start_address, end_address); }
        public ushort[] readInputRegisters(int start_address, int end_address) { return _runner.readInputRegisters(start_address, end_address); }
        public byte[] readExceptionStatusCoils(int start_address, int end_address) { return _runner.readExceptionStatusCoils(start_address, end_address); }
        public byte[] readDiagnosticRegisters(int start_address, int end_address) { return _runner.readDiagnosticRegisters(start_address, end_address); }
        public ushort readCounter(int address) { return _runner.readCounter(address); }
        public double[] readGeneralRegisters(int start_address, int end_address) { return _runner.readGeneralRegisters(start_address, end_address); }
        public void writeCoils(int start_address, byte[] values) { _runner.writeCoils(start_address, values); }
        public void writeDiscreteInputs(int start_address, byte[] values) { _runner.writeDiscreteInputs(start_address, values); }
        public void writeInputRegisters(int start_address, ushort[] values) { _runner.writeInputRegisters(start_address, values); }
        public void writeHoldingRegisters(int start_address, ushort[] values) { _runner.writeHoldingRegisters(start_address, values); }
        public void writeDiagnosticRegisters(int start_address, byte[] values) { _runner.writeDiagnosticRegisters(start_address, values); }
        public void writeCounter(int address, ushort value) { _runner.writeCounter(address, value); }
        public void writeGeneralRegisters(int start_address, double[] values) { _runner.writeGeneralRegisters(start_address, values); }
    }
}
