/*
 * Reads a text file that lists assembly search paths and, for each assembly, the full names of the
 * types to pick out, then loads each assembly reflection-only and returns the matching types.
 * ParseAsync parses the search-path header first, hooks the reflection-only resolve handler, then
 * walks the assembly blocks. The static searchPaths set and logger are shared with
 * ResolveAssembly, so they must be set before any load asks for a dependency. A block whose type
 * count is zero selects types by their MovedFromAttribute instead of by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using APIUpdater.Framework.Log;

namespace APIUpdater.NonObsoleteApiUpdaterDetector
{
	internal static class ExtraInfoParser
	{
		/// <summary>
		/// Shared by every parse call and by the resolve handler; entries accumulate across calls
		/// and the set drops duplicates.
		/// </summary>
		private static readonly ISet<string> searchPaths = new HashSet<string>();

		private static IAPIUpdaterListener logger;

		internal static async Task<TypesWithMovedFromAttribute> ParseAsync(string filePath, IAPIUpdaterListener log)
		{
			var lines = File.ReadAllLines(filePath);
			logger = log;
			int index;
			ParseSearchPaths(lines, out index);
			// Removing before adding keeps a single subscription when ParseAsync runs more than
			// once.
			AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve -= ResolveAssembly;
			AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += ResolveAssembly;
			var typesWithMovedFromAttr = await ParseTypesWithMovedFromAttributeAsync(lines, index);
			return new TypesWithMovedFromAttribute(typesWithMovedFromAttr);
		}

		private static void ParseSearchPaths(string[] lines, out int lastIndex)
		{
			lastIndex = 1;
			var searchPathsCountMatch = Regex.Match(lines[0], @"Search Paths:(?<count>\d{1,})");
			if (!searchPathsCountMatch.Success)
				logger.Log(LogLevel.Error, $"Unable to parse search paths data '{lines[0]}'.");
			else
			{
				var count = int.Parse(searchPathsCountMatch.Groups["count"].Value);
				for (var i = 0; i < count; i++, lastIndex++)
				{
					logger.Log(LogLevel.Info, $"Adding {lines[lastIndex]} to assembly search path.");
					searchPaths.Add(lines[lastIndex]);
				}
			}
		}

		private static async Task<IList<Type>> ParseTypesWithMovedFromAttributeAsync(string[] lines, int index)
		{
			var ret = new List<Type>(lines.Length);
			var current = index;
			while (current < lines.Length)
			{
				string assemblyPath;
				var headerIndex = current;
				int count;
				ParseAssemblyPathAndTypeCount(lines[current], out assemblyPath, out count);

				// Skips the header and its count type lines, e.g. a header at 3 with count 2 reads
				// types from 4 and 5 and the next header is 6.
				current += count + 1;
				try
				{
					// ToList runs the lazy filter here, inside the try, so load failures raised
					// while filtering reach the catch below.
					var list = (await LoadTypesWithMovedFromAttributeAsync(assemblyPath, count, lines, headerIndex + 1)).ToList();
					if (list.Count > 0) {
						if (logger.WillLog(LogLevel.Info))
							logger.Log (LogLevel.Info, $"Adding {Path.GetDirectoryName (assemblyPath)} to assembly search path.");
						// The directory of an assembly that yielded types becomes a probe location
						// for later dependency resolution.
						searchPaths.Add(Path.GetDirectoryName(assemblyPath));
						ret.AddRange(list);
					}
				}
				catch (ReflectionTypeLoadException rtle)
				{
					var sb = new StringBuilder();
					foreach (var le in rtle.LoaderExceptions)
					{
						sb.AppendLine(Environment.NewLine + $"\t{le.Message}");
					}
					logger.Log(LogLevel.Error, $"Unable to load types from {assemblyPath}{Environment.NewLine}\t{rtle.Message}{Environment.NewLine}\t{rtle.StackTrace}{sb}");
				}
			}
			return ret;
		}

		private static async Task<IEnumerable<Type>> LoadTypesWithMovedFromAttributeAsync(
			string assemblyPath, int numberOfTypes, string[] lines, int current)
		{
			var assemblyLoadTask =
				Task.Run(() => Assembly.ReflectionOnlyLoadFrom(assemblyPath));
			var typesWithMovedFromAttr = new HashSet<string>();
			var assembly = await assemblyLoadTask;
			if (numberOfTypes == 0)
			{
				// With no listed names, a type qualifies when it has a MovedFromAttribute whose
				// constructor takes a single argument or whose first argument is true.
				Func<CustomAttributeData, bool> predicate = ca =>
					ca.Constructor.DeclaringType.FullName == "UnityEngine.Scripting.APIUpdating.MovedFromAttribute"
					&& (ca.ConstructorArguments.Count == 1 || (bool)ca.ConstructorArguments[0].Value);
				return assembly.GetTypes().Where(t => t.CustomAttributes.Any(predicate));
			}
			for (var i = 0; i < numberOfTypes; i++, current++)
			{
				typesWithMovedFromAttr.Add(lines[current]);
			}
			// Listed lines must equal Type.FullName exactly to be selected.
			return assembly.GetTypes().Where(t => typesWithMovedFromAttr.Contains(t.FullName));
		}

		private static void ParseAssemblyPathAndTypeCount(string line, out string assemblyPath, out int count)
		{
			// Splits on the last colon so a drive-letter colon stays in the path, e.g.
			// 'C:\x.dll:3' gives 'C:\x.dll' and 3.
			var index = line.LastIndexOf(':');
			assemblyPath = line.Substring(0, index);
			count = int.Parse(line.Substring(index + 1));
		}

		private static Assembly ResolveAssembly(object sender, ResolveEventArgs eventArgs)
		{
			var assemblyName = new AssemblyName(eventArgs.Name);
			var loadedAssemblies = AppDomain.CurrentDomain.ReflectionOnlyGetAssemblies();

			// An assembly already in the reflection-only context with the same simple name is
			// reused whatever its version; otherwise each search path is probed for Name.dll, and
			// null is returned when none exists.
			var alreadyLoadedAssembly = loadedAssemblies.SingleOrDefault(assembly => assembly.GetName().Name == assemblyName.Name);
			if (alreadyLoadedAssembly != null)
			{
				logger.Log(LogLevel.Info, $"Resolve assembly '{eventArgs.Name}' to already loaded assembly from domain.");
				return alreadyLoadedAssembly;
			}

			foreach (var path in searchPaths)
			{
				var assemblyPath = Path.Combine(path, assemblyName.Name + ".dll");
				if (File.Exists(assemblyPath))
				{
					logger.Log(LogLevel.Info, $"Resolve assembly '{eventArgs.Name}' from {assemblyPath}");
					return Assembly.ReflectionOnlyLoadFrom(assemblyPath);
				}
			}
			logger.Log(LogLevel.Info, $"Failed to resolve assembly '{eventArgs.Name}'");
			return null;	
		}
	}
}
