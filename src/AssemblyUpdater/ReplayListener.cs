/*
 * Collects every logged message formatted with its arguments, dropping the level, so it can be
 * read back through Log or as one CRLF-joined string.
 */
using System;
using System.Collections.Generic;
using APIUpdater.Framework.Log;

namespace AssemblyUpdater.Core
{
	public class ReplayListener : IAPIUpdaterListener
	{
		IList<string> log = new List<string>();
		IList<string> console = new List<string>();

		void IAPIUpdaterListener.Log(LogLevel level, string message, params object[] args)
		{
			log.Add(String.Format(message, args));
		}

		public IEnumerable<string> Log => log;
		public IEnumerable<string> Console => console;

		public override string ToString()
		{
			return string.Join("\r\n", Log);
		}
	}
}
