// Example logic for code_type PLCRunner: PLCRunner compiles this file when the program starts.
namespace PLCCodeRunner
{
    public class PLCDynamicCode
    {
        public void initialize(byte[] di, byte[] coil, ushort[] ir, ushort[] hr, double[] genr)
        {
            hr[10] = 7;
        }

        public void execStep(byte[] di, byte[] coil, ushort[] ir, ushort[] hr, double[] genr)
        {
            hr[1] = (ushort)(hr[0] * 2);
            ir[0] = hr[0];
        }
    }
}
