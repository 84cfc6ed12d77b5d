/*
 * Compiles C# source text in memory, creates an instance of the type PLCCodeRunner.PLCDynamicCode
 * from the result, and calls its initialize and execStep methods by reflection. Both calls pass
 * the same five DataStore arrays in the same order: discrete inputs, coils, input registers,
 * holding registers, general registers. initialize must succeed before execStep is used, because
 * execStep calls the instance that initialize creates. Compile errors and exceptions from the
 * reflected calls are logged rather than passed on to the caller.
 */
using PLCBase;
using System.CodeDom.Compiler;
using System.Reflection;


namespace PLCCodeRunner
{
	
	internal interface IPLCCodeHandler
	{

		/// <summary>
		/// The implementation treats this string as source text, not as a path.
		/// </summary>
		bool				initialize( string file_name, DataStore mem );

		void 				destroy(  );

		void				execStep( DataStore mem );

	}


	internal class PLCCodeHandler : IPLCCodeHandler
	{
		CompilerResults _compiled;
		Assembly		_assembly;
		/// <summary>
		/// Instance of the compiled PLCDynamicCode type; execStep calls into it.
		/// </summary>
		object			_dyn_func;

		public 						PLCCodeHandler()
		{
		}

		public bool					initialize( string code, DataStore mem )
		{
			CodeDomProvider provider = CodeDomProvider.CreateProvider("CSharp");

			CompilerParameters compilerParams = new CompilerParameters();
			compilerParams.ReferencedAssemblies.Add("System.dll");
			// The assembly is built in memory, and only System.dll is added as a reference for the
			// source.
			compilerParams.GenerateInMemory = true;
			_compiled = provider.CompileAssemblyFromSource( compilerParams, new string[]{ code } );
			if ( _compiled.Errors.HasErrors )
			{
				// Builds one message, such as "2 Errors:", followed by a "Line: n - text" entry
				// for each error.
				string text = _compiled.Errors.Count.ToString() + " Errors:";
				for( int i = 0; i < _compiled.Errors.Count; i++ )
				{
					text += "\r\nLine: " + _compiled.Errors[ i].Line.ToString() + " - " + 
																_compiled.Errors[ i].ErrorText;
				}

				// The full source is appended so the reported line numbers can be matched to it.
				MessageLogger.instance.logErrorMessage( text + "\r\n\r\n" + code, true );

                return false;
			}

			_assembly = _compiled.CompiledAssembly;
			 // CreateInstance returns null when no type of that name exists in the compiled
			 // assembly.
			 _dyn_func = _assembly.CreateInstance("PLCCodeRunner.PLCDynamicCode");
			if ( null == _dyn_func )
				return false;

			object[] args = { mem.discrete_input, mem.coil, mem.input_register,
				mem.holding_register, mem.general_register }; 

			try
			{
			    // An exception here is logged, and initialize fails.
			    _dyn_func.GetType().InvokeMember("initialize", BindingFlags.InvokeMethod, null, _dyn_func, args );
			}
			catch (System.Exception exp)
			{
				MessageLogger.instance.logErrorMessage( exp.Message, true );
				return false;
			}

			return true;
		}

		public void 				destroy()
		{
			_compiled = null;
			_assembly = null;
		}

		public void				execStep( DataStore mem )
		{
			object[] args = { mem.discrete_input, mem.coil, mem.input_register,
				mem.holding_register, mem.general_register }; 

			try
			{
				// Exceptions are logged and swallowed, so a failing step does not stop later
				// calls.
				_dyn_func.GetType().InvokeMember("execStep", BindingFlags.InvokeMethod, null, _dyn_func, args );
			}
			catch (System.Exception exp)
			{
				MessageLogger.instance.logErrorMessage( exp.Message, true );
			}
		}
	}

}
