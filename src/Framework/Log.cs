/*
 * Writes log lines tagged with a name and a level to a shared TextWriter and drops any line below
 * a fixed threshold. WillLog makes the same check that Log makes, so a caller can test a level
 * before it builds a message.
 */
using System.IO;

namespace APIUpdater.Framework.Log
{
	public enum LogLevel
	{
		Debug,
		Info,
		Error,
	}

	public interface IAPIUpdaterListener
	{
		void Log(LogLevel level, string message);
		bool WillLog(LogLevel level);
	}

	public class TextWriterLogger : IAPIUpdaterListener
	{
		private readonly TextWriter _writer;
		private readonly LogLevel _threshold;
		private readonly string _name;

		public TextWriterLogger(TextWriter writer, LogLevel threshold, string name)
		{
			_writer = writer;
			_threshold = threshold;
			_name = name;
		}

		/// <summary>
		/// Relies on the enum order Debug &lt; Info &lt; Error, so a threshold of Info passes Info
		/// and Error but not Debug.
		/// </summary>
		public bool WillLog(LogLevel level) => level >= _threshold;

		public void Log(LogLevel level, string message)
		{
			if (!WillLog(level))
				return;
			// Libraries are loaded on several tasks at once, so each line is written whole.
			lock (_writer)
				_writer.WriteLine($"[{_name}] {level}: {message}");
		}
	}
}
