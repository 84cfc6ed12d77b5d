/*
 * Models a PLC's memory as a set of typed tables held in one DataStore and exposes them through
 * IPLCRunner as range reads and sequential writes. Reads take an inclusive start and end address,
 * touch both ends first, then copy the range into a newly allocated array. Writes copy a caller's
 * array into consecutive addresses beginning at start_address. The store object also serves as the
 * monitor for lock_mem and unlock_mem, and none of the read or write methods take that lock
 * themselves. Callers needing a consistent view across several calls must bracket them with
 * lock_mem and unlock_mem.
 */
using System;
using System.Threading;



namespace PLCGeneric
{
    public class PLCGen : IPLCRunner
    {
        
        /// <summary>
        /// Holds every table this runner reads and writes, and is the object locked by lock_mem;
        /// replacing it while a lock is held would leave unlock_mem exiting a monitor the thread
        /// never entered.
        /// </summary>
        PLCBase.DataStore _plc_mem = null;
        
        String _name = "";
        public PLCGen(String name, int idx){

            _name = name;
            _plc_mem = new PLCBase.DataStore(1000, 1000, 1000, 1000, 1000);
            PLCBase.MessageLogger.instance.initialize("./PLC.log");
        }
        public bool initialize(String file_name){
            
            return true;
        }
        public void destroy(){
        }
        public void execStep(){
        }
        public string getName(){
            return _name;
        }
        /// <summary>
        /// Monitor.Enter blocks until no other thread holds the store and is reentrant, so each
        /// call must be matched by exactly one unlock_mem on the same thread.
        /// </summary>
        public void lock_mem(){
            Monitor.Enter(_plc_mem);
        }
        /// <summary>
        /// Monitor.Exit throws SynchronizationLockException when the calling thread does not hold
        /// the store's lock, so this may only follow a matching lock_mem.
        /// </summary>
        public void unlock_mem(){
            Monitor.Exit(_plc_mem);
            
        }
        
        /// <summary>
        /// The range is inclusive at both ends: start 10 and end 12 give nAddress 3 and copy coils
        /// 10, 11 and 12 into rv[0], rv[1] and rv[2].
        /// </summary>
        public byte[] readCoils(int start_address, int end_address){
            int nAddress = end_address - start_address+1;
            if (nAddress > 0){
                // read both ends first so an address outside the table fails before the buffer is allocated
                var first = _plc_mem.coil[start_address];
                var last = _plc_mem.coil[end_address];
            }
            // When end is exactly one below start, nAddress is 0 and an empty array comes back.
            // Any smaller end makes nAddress negative, which skips the end check, and the array
            // creation then throws OverflowException.
            byte[] rv = new byte[nAddress];
            for (int i = 0; i < nAddress; i++){
                rv[i] = _plc_mem.coil[i+start_address];
            }

            return rv;
        }
        public byte[] readDiscreteInputs(int start_address, int end_address){
            int nAddress = end_address - start_address+1;
            if (nAddress > 0){
                // read both ends first so an address outside the table fails before the buffer is allocated
                var first = _plc_mem.discrete_input[start_address];
                var last = _plc_mem.discrete_input[end_address];
            }
            byte[] rv = new byte[nAddress];
            for (int i = 0; i < nAddress; i++){
                rv[i] = _plc_mem.discrete_input[i+start_address];
            }

            return rv;
        }
        public ushort[] readHoldingRegisters(int start_address, int end_address){
            int nAddress = end_address - start_address+1;
            if (nAddress > 0){
                // read both ends first so an address outside the table fails before the buffer is allocated
                var first = _plc_mem.holding_register[start_address];
                var last = _plc_mem.holding_register[end_address];
            }
            ushort[] rv = new ushort[nAddress];
            for (int i = 0; i < nAddress; i++){
                rv[i] = _plc_mem.holding_register[i+start_address];
            }
            
            return rv;
        }
        public ushort[] readInputRegisters(int start_address, int end_address){
            int nAddress = end_address - start_address+1;
            if (nAddress > 0){
                // read both ends first so an address outside the table fails before the buffer is allocated
                var first = _plc_mem.input_register[start_address];
                var last = _plc_mem.input_register[end_address];
            }
            ushort[] rv = new ushort[nAddress];
            for (int i = 0; i < nAddress; i++){
                rv[i] = _plc_mem.input_register[i+start_address];
            }

            return rv;
        }
        public byte[] readExceptionStatusCoils(int start_address, int end_address) {
            int nAddress = end_address - start_address + 1;
            if (nAddress > 0)
            {
                // read both ends first so an address outside the table fails before the buffer is allocated
                var first = _plc_mem.exception_status_coil[start_address];
                var last = _plc_mem.exception_status_coil[end_address];
            }
            byte[] rv = new byte[nAddress];
            for (int i = 0; i < nAddress; i++)
            {
                rv[i] = _plc_mem.exception_status_coil[i + start_address];
            }

            return rv;
        }
        public byte[] readDiagnosticRegisters(int start_address, int end_address) {
            int nAddress = end_address - start_address + 1;
            if (nAddress > 0)
            {
                // read both ends first so an address outside the table fails before the buffer is allocated
                var first = _plc_mem.diagnostic_register[start_address];
                var last = _plc_mem.diagnostic_register[end_address];
            }
            byte[] rv = new byte[nAddress];
            for (int i = 0; i < nAddress; i++)
            {
                rv[i] = _plc_mem.diagnostic_register[i + start_address];
            }

            return rv;
        }
        /// <summary>
        /// Single-address read with no range arithmetic; the address is checked only by the counter
        /// table's own indexing.
        /// </summary>
        public ushort readCounter(int address){
            return _plc_mem.counter[address];
        }
        public double[] readGeneralRegisters(int start_address, int end_address){
            int nAddress = end_address - start_address+1;
            if (nAddress > 0){
                // read both ends first so an address outside the table fails before the buffer is allocated
                var first = _plc_mem.general_register[start_address];
                var last = _plc_mem.general_register[end_address];
            }
           double[] rv = new double[nAddress];

            for (int i = 0; i < nAddress; i++){
                rv[i] = _plc_mem.general_register[i+start_address];
             }
            
            return rv;
        }
        /// <summary>
        /// Values land at start_address, start_address+1 and so on. No end check runs first, so if
        /// a later address is out of range, the earlier ones have already been written when the
        /// indexing fails. A null values array throws NullReferenceException at values.Length.
        /// </summary>
        public void writeCoils(int start_address, byte[] values){
            for(int i = 0; i< values.Length;i++){
                _plc_mem.coil[i+start_address] = values[i];
            }
        }
        public void writeDiscreteInputs(int start_address, byte[] values){

        }
        /// <summary>
        /// Follows the same pattern as writeCoils; whatever is stored here is what
        /// readInputRegisters later copies out for the same addresses.
        /// </summary>
        public void writeInputRegisters(int start_address, ushort[] values){
            for(int i = 0; i< values.Length;i++){
                _plc_mem.input_register[i+start_address] = values[i];
            }

        }
        public void writeHoldingRegisters(int start_address, ushort[] values){
                        for(int i = 0; i< values.Length;i++){
                _plc_mem.holding_register[i+start_address] = values[i];
            }
        }
        public void writeDiagnosticRegisters(int start_address, byte[] values){
                        for(int i = 0; i< values.Length;i++){
                _plc_mem.diagnostic_register[i+start_address] = values[i];
            }
        }
        /// <summary>
        /// Overwrites one counter slot; the value is read back unchanged by readCounter at the same
        /// address.
        /// </summary>
        public void writeCounter(int address, ushort value){
            _plc_mem.counter[address] = value;
        }
        /// <summary>
        /// Same sequential pattern as writeCoils; an empty array writes nothing and leaves the
        /// table unchanged.
        /// </summary>
        public void writeGeneralRegisters(int start_address, double[] values){
                        for(int i = 0; i< values.Length;i++){
                _plc_mem.general_register[i+start_address] = values[i];
            }
        }

        
    }
}
