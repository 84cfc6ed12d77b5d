using System;
using System.Reflection;

namespace PLCNetDllLoader
{
    /// <summary>
    /// PLC(.net)의 Wrapper 클래스.
    /// </summary>
    public class PLCNetLoader : IPLCRunner
    {
        /// <summary>
        /// PLC 메모리
        /// </summary>
        private PLCBase.DataStore _plc_mem = null;

        /// <summary>
        /// PLC의 이름
        /// </summary>
        private string _name = "";

        /// <summary>
        /// PLC의 프로그램 어셈블리.
        /// </summary>
        private Assembly _assem = null;

        /// <summary>
        /// PLC 클래스의 인스턴스
        /// </summary>
        private Object _inst = null;

        /// <summary>
        /// PLC의 initialize 메서드.
        /// </summary>
        private MethodInfo _m_initialize = null;

        /// <summary>
        /// PLC의 execStep 메서드.
        /// </summary>
        private MethodInfo _m_exec_step = null;


        /// <summary>
        /// PLC 생성자.
        /// </summary>
        /// <param name="name">PLC 이름</param>
        /// <param name="idx">PLC 인덱스</param>
        public PLCNetLoader(string name, int idx)
        {
            this._name = name;
            // Each area is sized 1000 entries by the five arguments to DataStore.
            this._plc_mem = new PLCBase.DataStore(1000, 1000, 1000, 1000, 1000);

            // Every instance opens the same shared log file relative to the working directory.
            PLCBase.MessageLogger.instance.initialize("./PLC.log");
        }

        /// <summary>
        /// ScanRunner에 의해 호출 되는 초기화 함수.(1회 호출)
        /// </summary>
        /// <param name="file_name">PLC 프로그램 어셈블리 파일 이름</param>
        /// <returns>초기화 성공(true) 실패(false)</returns>
        public bool initialize(string file_name)
        {
            // A second call is refused once an assembly has been loaded, even if that first load
            // later failed, because _assem stays set after a failed attempt.
            if (null != _assem)
            {
                return false;
            }
            try
            {
                _assem = Assembly.LoadFrom(file_name);
                if (null == _assem)
                {
                    return false;
                }
                // The controller class must be named exactly "PLC" with no namespace, since
                // CreateInstance and GetType both look up this literal name.
                _inst = _assem.CreateInstance("PLC");
                if (null == _inst)
                {
                    return false;
                }
                // GetMethod by name alone throws AmbiguousMatchException if "initialize" or
                // "execStep" is overloaded; the catch below turns that into a false return.
                _m_initialize = _assem.GetType("PLC").GetMethod("initialize");
                _m_exec_step = _assem.GetType("PLC").GetMethod("execStep");
                if (null == _m_initialize || null == _m_exec_step)
                {
                    return false;
                }
                object[] obj = new object[5]
                {
                    _plc_mem.discrete_input,
                    _plc_mem.coil,
                    _plc_mem.input_register,
                    _plc_mem.holding_register,
                    _plc_mem.general_register
                };
                // The five areas go in this fixed order (discrete inputs, coils, input registers,
                // holding registers, general registers), so the loaded initialize method must take
                // its parameters in the same order; a mismatch throws and makes this method return
                // false.
                _m_initialize.Invoke(_inst, obj);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// ScanRunner에 의해 호출 되는 해지 함수.(1회 호출)
        /// </summary>
        public void destroy()
        {
        }

        /// <summary>
        /// ScanRunner에 의해 호출 되는 스캔함수.(1Scan당 1회 호출)
        /// </summary>
        public void execStep()
        {
            // The same five arrays are passed on every scan, so the program works directly on the
            // shared memory rather than on copies.
            object[] obj = new object[5]
            {
                _plc_mem.discrete_input,
                _plc_mem.coil,
                _plc_mem.input_register,
                _plc_mem.holding_register,
                _plc_mem.general_register
            };

            // An exception from the scan, including a NullReferenceException when initialize
            // never succeeded, is logged, and the next scan runs as usual.
            try
            {
                _m_exec_step.Invoke(_inst, obj);
            }
            catch (Exception exp)
            {
                PLCBase.MessageLogger.instance.logErrorMessage(exp.Message, true);
            }
        }

        /// <summary>
        /// PLC의 이름을 반환한다.
        /// </summary>
        /// <returns>PLC의 이름</returns>
        public string getName()
        {
            return _name;
        }
        /// <summary>
        /// PLC 메모리 쓰기 연산 전에 메모리를 LOCK한다.
        /// </summary>
        public void lock_mem()
        {
            // Readers and writers on other threads are expected to bracket their calls with
            // lock_mem and unlock_mem; execStep itself never takes this lock, so it does not
            // exclude a running scan.
            System.Threading.Monitor.Enter(this._plc_mem);
        }

        /// <summary>
        /// PLC 메모리 쓰기 연산 후 메모리를 풀어준다.
        /// </summary>
        public void unlock_mem()
        {
            // Must be called on the same thread that called lock_mem, or Monitor.Exit throws
            // SynchronizationLockException.
            System.Threading.Monitor.Exit(this._plc_mem);
        }


        /// <summary>
        /// PLC의 코일값들을 읽는다.
        /// </summary>
        /// <param name="start_address">시작주소</param>
        /// <param name="end_address">종료주소(start_address보다 커야 한다.)</param>
        /// <returns>
        /// PLC의 코일값
        /// length = (end_address - start_address + 1)</returns>
        public byte[] readCoils(int start_address, int end_address)
        {
            // Both ends are inclusive, so start 10 and end 19 read 10 values; end equal to start
            // reads one value, and end one less than start returns an empty array.
            int addr_len = end_address - start_address + 1;
            byte[] ret = new byte[addr_len];
            for (int i = 0; i < addr_len; i++)
                ret[i] = this._plc_mem.coil[i + start_address];

            return ret;
        }

        /// <summary>
        /// PLC의 입력 접점들을 읽는다.
        /// </summary>
        /// <param name="start_address">시작주소</param>
        /// <param name="end_address">종료주소(start_address보다 커야 한다.)</param>
        /// <returns>
        /// PLC에 기록되어 있는 입력 접점들의 값
        /// length = (end_address - start_address + 1)</returns>
        public byte[] readDiscreteInputs(int start_address, int end_address)
        {
            int addr_len = end_address - start_address + 1;
            byte[] ret = new byte[addr_len];
            for (int i = 0; i < addr_len; i++)
                ret[i] = this._plc_mem.discrete_input[i + start_address];

            return ret;
        }
        /// <summary>
        /// PLC의 홀딩레지스터 들을 읽는다.
        /// </summary>
        /// <param name="start_address">시작주소</param>
        /// <param name="end_address">종료주소(start_address보다 커야 한다.)</param>
        /// <returns>
        /// PLC에 기록되어 있는 holding register 값들
        /// length = (end_address - start_address + 1)</returns>
        public ushort[] readHoldingRegisters(int start_address, int end_address)
        {
            int addr_len = end_address - start_address + 1;
            ushort[] ret = new ushort[addr_len];
            for (int i = 0; i < addr_len; i++)
                ret[i] = this._plc_mem.holding_register[i + start_address];

            return ret;
        }

        /// <summary>
        /// PLC의 입력레지스터들을 읽는다.
        /// </summary>
        /// <param name="start_address">시작주소</param>
        /// <param name="end_address">종료주소(start_address보다 커야 한다.)</param>
        /// <returns>
        /// PLC에 기록되어 있는 input register 값들
        /// length = (end_address - start_address + 1)</returns>
        public ushort[] readInputRegisters(int start_address, int end_address)
        {
            int addr_len = end_address - start_address + 1;
            ushort[] ret = new ushort[addr_len];
            for (int i = 0; i < addr_len; i++)
                ret[i] = this._plc_mem.input_register[i + start_address];

            return ret;
        }
        /// <summary>
        /// PLC의 Exception Status Coil을 읽는다.
        /// </summary>
        /// <param name="start_address">시작주소</param>
        /// <param name="end_address">종료주소(start_address보다 커야 한다.)</param>
        /// <returns>
        /// PLC에 기록되어 있는 Exception Status Coil 값들
        /// length = (end_address - start_address + 1)</returns>
        public byte[] readExceptionStatusCoils(int start_address, int end_address)
        {
            int addr_len = end_address - start_address + 1;
            byte[] ret = new byte[addr_len];
            for (int i = 0; i < addr_len; i++)
                ret[i] = this._plc_mem.exception_status_coil[i + start_address];

            return ret;
        }

        /// <summary>
        /// PLC의 Diagnostic Register를 읽는다.
        /// </summary>
        /// <param name="start_address">시작주소</param>
        /// <param name="end_address">종료주소(start_address보다 커야 한다.)</param>
        /// <returns>
        /// PLC에 기록되어 있는 Diagnostic 값들
        /// length = (end_address - start_address + 1)</returns>
        public byte[] readDiagnosticRegisters(int start_address, int end_address)
        {
            int addr_len = end_address - start_address + 1;
            byte[] ret = new byte[addr_len];
            for (int i = 0; i < addr_len; i++)
                ret[i] = this._plc_mem.diagnostic_register[i + start_address];

            return ret;
        }

        /// <summary>
        /// PLC의 Get Communication Event Counter를 읽는다.
        /// </summary>
        /// <param name="address">시작주소</param>
        /// <returns>PLC에 기록되어 있는 Comm.Fail Count</returns>
        public ushort readCounter(int address)
        {
            return this._plc_mem.counter[address];
        }
        public double[] readGeneralRegisters(int start_address, int end_address)
        {
            int addr_len = end_address - start_address + 1;
            double[] ret = new double[addr_len];
            for (int i = 0; i < addr_len; i++)
                ret[i] = this._plc_mem.general_register[i + start_address];

            return ret;
        }

        public void writeCoils(int start_address, byte[] values)
        {
            // Values are written starting at start_address, one per element; an empty array writes
            // nothing, and an overrun throws partway through, leaving the earlier elements already
            // written.
            for (int i = 0; i < values.Length; i++)
            {
                this._plc_mem.coil[i + start_address] = values[i];
            }
        }

        public void writeDiscreteInputs(int start_address, byte[] values)
        {
        }

        public void writeInputRegisters(int start_address, ushort[] values)
        {
            for (int i = 0; i < values.Length; i++)
            {
                this._plc_mem.input_register[i + start_address] = values[i];
            }
        }

        public void writeHoldingRegisters(int start_address, ushort[] values)
        {
            for (int i = 0; i < values.Length; i++)
            {
                this._plc_mem.holding_register[i + start_address] = values[i];
            }
        }

        public void writeDiagnosticRegisters(int start_address, byte[] values)
        {
            for (int i = 0; i < values.Length; i++)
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
            for (int i = 0; i < values.Length; i++)
            {
                this._plc_mem.general_register[i + start_address] = values[i];
            }
        }
    }
}
