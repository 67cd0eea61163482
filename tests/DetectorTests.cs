using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace APIUpdater.NonObsoleteApiUpdaterDetector.Tests
{
	public class DetectorTests : IDisposable
	{
		static readonly string Stubs = Setting("Stubs");
		static readonly string CoreFolder = Path.Combine(Stubs, "Core", "bin");
		static readonly string Core = Path.Combine(CoreFolder, "Engine.Core.dll");
		static readonly string Extra = Path.Combine(Stubs, "Extra", "bin", "Engine.Extra.dll");

		readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
		string logLevel = "";

		public void Dispose() => Directory.Delete(dir, true);

		static string Setting(string key) =>
			Path.GetFullPath(typeof(DetectorTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value);

		string Write(string name, string text)
		{
			var path = Path.Combine(dir, name);
			File.WriteAllText(path, text);
			return path;
		}

		static string Candidate(string id, int assembly, string source, int line, int column, string entity, string[] symbols = null, string[] references = null)
		{
			symbols = symbols ?? new string[0];
			references = references ?? new string[0];
			return string.Join("\n", new[] { id, assembly.ToString(), source, line.ToString(), column.ToString(), entity, symbols.Length.ToString() }
				.Concat(symbols).Concat(new[] { references.Length.ToString() }).Concat(references)) + "\n\n";
		}

		string MovedTypes(string searchPath, params string[] libraries) =>
			Write("moved.txt", (searchPath == null ? "Search Paths:0\n" : $"Search Paths:1\n{searchPath}\n") + string.Join("\n", libraries) + "\n");

		/// <summary>Runs the detector as its caller does and gives "exit code: sorted printed lines".</summary>
		string Run(params string[] args)
		{
			var start = new ProcessStartInfo("mono", string.Join(" ", new[] { Setting("Detector") }.Concat(args).Select(a => $"\"{a}\"")))
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
			};
			start.EnvironmentVariables["APIUPDATER_LOG_LEVEL"] = logLevel;
			using (var process = Process.Start(start))
			{
				var lines = process.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).OrderBy(l => l);
				process.WaitForExit();
				return $"{process.ExitCode}: {string.Join(" ", lines)}";
			}
		}

		string Detect(string candidates, string movedTypes = null) =>
			Run(Write("candidates.txt", candidates), movedTypes ?? MovedTypes(CoreFolder, Core + ":0"), Path.Combine(dir, "log.txt"), DateTime.Now.Ticks.ToString());

		[Fact]
		public void PrintsOneErrorAMovedTypeExplainsPerAssembly()
		{
			var moved = Write("Moved.cs", "using Engine;\nclass A\n{\n\tMixer a;\n\tMixer b;\n}\n");
			var current = Write("Current.cs", "using Engine.Audio;\nclass B\n{\n\tMixer c;\n}\n");
			var output = Detect(Candidate("1", 1, moved, 4, 2, "Mixer") + Candidate("2", 1, moved, 5, 2, "Mixer")
				+ Candidate("3", 2, moved, 5, 2, "Mixer") + Candidate("4", 3, current, 4, 2, "Mixer"));
			Assert.Contains(output, new[] { "0: 1 3", "0: 2 3" });
		}
	}
}
