using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PLCDllLoader
{
    /// <summary>
    /// Loads a native library through this machine's dynamic loader (dlopen, dlsym, dlclose). A
    /// dlopen handle is a pointer, so each loaded library is handed out as a small positive int
    /// that stands for the handle held here; 0 means the library could not be loaded.
    /// </summary>
    public static class PLCDLLWrapper
    {
        private const int RTLD_NOW = 2;
        private static readonly List<IntPtr> _handles = new List<IntPtr>();

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string file_name, int flags);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlsym(IntPtr handle, string name);

        [DllImport("libdl.so.2")]
        private static extern int dlclose(IntPtr handle);

        public static int LoadLibrary(string file_name)
        {
            IntPtr handle = dlopen(file_name, RTLD_NOW);
            if (IntPtr.Zero == handle)
            {
                return 0;
            }
            lock (_handles)
            {
                _handles.Add(handle);
                return _handles.Count;
            }
        }

        public static IntPtr GetProcAddress(int module, string name)
        {
            return dlsym(_handles[module - 1], name);
        }

        public static void FreeLibrary(int module)
        {
            dlclose(_handles[module - 1]);
        }
    }
}
