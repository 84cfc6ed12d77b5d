/*
 * Provides a process-wide logger that stamps each message with the current UTC time, appends it to
 * one file and can echo it to the console; initialize must succeed before any log call.
 */
using System;
using System.IO;

namespace PLCBase
{
	public class BasicClass
	{
		public BasicClass()
		{
		}
	}

	public class MessageLogger
	{
		private MessageLogger() {}

		private static MessageLogger _lg = new MessageLogger();
		public static MessageLogger instance
		{
			get
			{
				return _lg;
			}
		}

		private StreamWriter _file = null;

		/// <summary>
		/// Opens the file with FileMode.Create, which truncates an existing one; a second call
		/// returns false and keeps the first file open.
		/// </summary>
		public bool initialize(string fileName)
		{
			if (null != _file)
				return false; //the logger has already been initialized

			FileStream fs = File.Open(fileName, FileMode.Create);
			_file = new StreamWriter(fs);

			return true;
		}

		public void logMessage(string msg, bool screen = true)
		{
			string str_msg = DateTime.UtcNow.ToString();
			str_msg += " - ";
			str_msg += msg;
			lock (this)
			{
				_file.WriteLine(str_msg);
				_file.Flush();

				if (screen)
				{
					Console.WriteLine(str_msg);
				}
			}
		}

		public void logErrorMessage(string msg, bool screen = true)
		{
			string str_msg = "ERROR: ";
			str_msg += msg;
			this.logMessage(str_msg, screen);
		}
	}
}
