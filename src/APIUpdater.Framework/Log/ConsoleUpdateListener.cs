/*
 * Writes each log message at or above the threshold level to standard output as "[name] level:
 * text", formatted with its arguments.
 */
using System;

namespace APIUpdater.Framework.Log
{
	public class ConsoleUpdateListener : IAPIUpdaterListener
	{
		readonly LogLevel threshold;
		readonly string name;

		public ConsoleUpdateListener(LogLevel threshold, string name)
		{
			this.threshold = threshold;
			this.name = name;
		}

		public void Log(LogLevel level, string message, params object[] args)
		{
			if (level < threshold)
				return;
			Console.WriteLine("[{0}] {1}: {2}", name, level, String.Format(message, args));
		}
	}
}
