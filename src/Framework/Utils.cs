/*
 * Builds a named listener whose level comes from APIUPDATER_LOG_LEVEL, or from the given default
 * when that variable gives no usable level.
 */
using System;
using APIUpdater.Framework.Log;

namespace APIUpdater.Framework.Util
{
	public static class Utils
	{
		public static IAPIUpdaterListener LoggerWithLogLevelFromEnvironmentVarFor(string name, LogLevel defaultLevel, Func<LogLevel, string, IAPIUpdaterListener> create)
		{
			LogLevel level;
			// Parsing ignores case, an unset variable fails to parse, and IsDefined rejects a
			// numeric string such as "7" that parses but names no level.
			if (!Enum.TryParse(Environment.GetEnvironmentVariable("APIUPDATER_LOG_LEVEL"), true, out level) || !Enum.IsDefined(typeof(LogLevel), level))
				level = defaultLevel;
			return create(level, name);
		}
	}
}
