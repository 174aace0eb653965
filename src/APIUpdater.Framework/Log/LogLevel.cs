/*
 * Log severities in ascending order, Verbose being 0 and Error 3.
 */
namespace APIUpdater.Framework.Log
{
	public enum LogLevel
	{
		Verbose,
		Info,
		Warn,
		Error
	}
}
