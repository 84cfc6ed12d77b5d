/*
 * Declares the entry points that NativeLoader.dll exports, for platform invoke. Each native
 * program is named by the Int32 id that loadLibrary returns. Every other call takes that id, and
 * the memory arrays are passed pinned so the native side can write into them during the call.
 */
using System;
using System.Runtime.InteropServices;

namespace PLCNativeLibLoader
{
	/// <summary>
	/// Each bool result uses the default marshalling, a four-byte Win32 BOOL.
	/// </summary>
	class NativeLibWrapper
	{	
		/// exported load library.
		[DllImport("NativeLoader.dll", EntryPoint = "loadLibrary")]
		public static extern Int32 loadLibrary([MarshalAs(UnmanagedType.LPStr)] string name);

		/// exported cleanup.
		[DllImport("NativeLoader.dll", EntryPoint = "cleanup")]
		public static extern void cleanup(Int32 id);

		/// exported initialize.
		[DllImport("NativeLoader.dll", EntryPoint = "initialize")]
		public static extern bool initialize(Int32 id, byte[] di, byte[] coil, ushort[] ir, ushort[] hr, double[] genr);

		/// exported getRequiredReadRegisters.
		[DllImport("NativeLoader.dll", EntryPoint = "getRequiredReadRegisters")]
		public static extern bool getRequiredReadRegisters(Int32 id, byte[] di, byte[] coil, byte[] ir, byte[] hr, byte[] genr);

		/// exported getRequiredWriteRegisters.
		[DllImport("NativeLoader.dll", EntryPoint = "getRequiredWriteRegisters")]
		public static extern bool getRequiredWriteRegisters(Int32 id, byte[] di, byte[] coil, byte[] ir, byte[] hr, byte[] genr);

		/// exported execStep.
		[DllImport("NativeLoader.dll", EntryPoint = "execStep")]
		public static extern bool execStep(Int32 id, byte[] di, byte[] coil, ushort[] ir, ushort[] hr, double[] genr);

	}
}
