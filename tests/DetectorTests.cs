/*
 * Runs the built detector as a separate process under mono and checks the ids it prints and its
 * exit code. Each test writes its candidate and moved-types files into its own temporary folder,
 * which Dispose deletes afterwards. Candidate and MovedTypes produce the two input formats, and
 * Detect passes both to Run along with a log path and a tick count. The detector and the engine
 * library paths are read from the test assembly's metadata.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace APIUpdater.NonObsoleteApiUpdaterDetector.Tests
{
	public class DetectorTests : IDisposable
	{
		static readonly string Detector = Setting("Detector");
		static readonly string Stubs = Setting("Stubs");
		static readonly string CoreFolder = Path.Combine(Stubs, "Core", "bin");
		static readonly string Core = Path.Combine(CoreFolder, "Engine.Core.dll");
		static readonly string Extra = Path.Combine(Stubs, "Extra", "bin", "Engine.Extra.dll");

		/// <summary>
		/// xUnit creates a new instance for every test, so each test gets an empty folder of its
		/// own and its fixed file names cannot collide.
		/// </summary>
		readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
		/// <summary>
		/// Copied into APIUPDATER_LOG_LEVEL on every run, and the empty starting value names no
		/// level.
		/// </summary>
		string logLevel = "";

		public void Dispose() => Directory.Delete(dir, true);

		/// <summary>
		/// Single throws unless exactly one metadata entry has the key, so a missing setting fails
		/// every test when the type is initialized.
		/// </summary>
		static string Setting(string key) =>
			Path.GetFullPath(typeof(DetectorTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value);

		string Write(string name, string text)
		{
			var path = Path.Combine(dir, name);
			File.WriteAllText(path, text);
			return path;
		}

		/// <summary>
		/// Builds one record with one value per line: id, assembly, source, line, column, entity,
		/// symbol count and symbols, then reference count and references, followed by a blank line;
		/// Candidate("1", 1, "A.cs", 1, 1, "A") gives 1, 1, A.cs, 1, 1, A, 0, 0 and then an empty
		/// line.
		/// </summary>
		static string Candidate(string id, int assembly, string source, int line, int column, string entity, string[] symbols = null, string[] references = null)
		{
			symbols = symbols ?? new string[0];
			references = references ?? new string[0];
			return string.Join("\n", new[] { id, assembly.ToString(), source, line.ToString(), column.ToString(), entity, symbols.Length.ToString() }
				.Concat(symbols).Concat(new[] { references.Length.ToString() }).Concat(references)) + "\n\n";
		}

		/// <summary>
		/// Writes a "Search Paths:" header with zero or one folder, followed by one line for each
		/// entry; the tests pass a library path ending in :0, or one ending in :1 followed by type
		/// names.
		/// </summary>
		string MovedTypes(string searchPath, params string[] libraries) =>
			Write("moved.txt", (searchPath == null ? "Search Paths:0\n" : $"Search Paths:1\n{searchPath}\n") + string.Join("\n", libraries) + "\n");

		/// <summary>Runs the detector as its caller does and gives "exit code: sorted printed lines".</summary>
		string Run(params string[] args)
		{
			// Every argument is quoted, so a path that contains spaces stays a single argument.
			var start = new ProcessStartInfo("mono", string.Join(" ", new[] { Detector }.Concat(args).Select(a => $"\"{a}\"")))
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
			};
			// Set even when empty, so a level in the test runner's own environment does not carry
			// over into the detector.
			start.EnvironmentVariables["APIUPDATER_LOG_LEVEL"] = logLevel;
			using (var process = Process.Start(start))
			{
				// Output is read to the end before waiting, so a full pipe cannot block the child;
				// sorting the lines removes any dependence on print order.
				var lines = process.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).OrderBy(l => l);
				process.WaitForExit();
				return $"{process.ExitCode}: {string.Join(" ", lines)}";
			}
		}

		/// <summary>
		/// When no moved-types file is given, the default one lists the core library with :0 and
		/// uses its folder as the search path.
		/// </summary>
		string Detect(string candidates, string movedTypes = null) =>
			Run(Write("candidates.txt", candidates), movedTypes ?? MovedTypes(CoreFolder, Core + ":0"), Path.Combine(dir, "log.txt"), DateTime.Now.Ticks.ToString());

		[Fact]
		public void PrintsOneErrorAMovedTypeExplainsPerAssembly()
		{
			var moved = Write("Moved.cs", "using Engine;\nclass A\n{\n\tMixer a;\n\tMixer b;\n}\n");
			var current = Write("Current.cs", "using Engine.Audio;\nusing Engine;\nclass B\n{\n\tMixer c;\n}\n");
			// Ids 1 and 2 are the same moved type in assembly 1, so only one of them is printed; 3
			// is in another assembly, and 4 comes from a file that already imports Engine.Audio.
			var output = Detect(Candidate("1", 1, moved, 4, 2, "Mixer") + Candidate("2", 1, moved, 5, 2, "Mixer")
				+ Candidate("3", 2, moved, 5, 2, "Mixer") + Candidate("4", 3, current, 5, 2, "Mixer"));
			Assert.Contains(output, new[] { "0: 1 3", "0: 2 3" });
		}

		[Fact]
		public void PrintsErrorOnUsingOfNamespaceATypeWasMovedOutOf()
		{
			var source = Write("A.cs", "using Engine;\nclass A\n{\n\tMixer a;\n}\n");
			// Column 7 of the first line is the Engine in "using Engine", the namespace Mixer
			// moved out of.
			Assert.Equal("0: 1", Detect(Candidate("1", 1, source, 1, 7, "Engine")));
		}

		[Fact]
		public void MovedTypesFileGivesAutoUpdatingOrListedTypesAndResolvesDependenciesThroughSearchPaths()
		{
			var source = Write("A.cs", "using Engine;\nusing Engine.Tools;\nclass A\n{\n\tMixer a;\n\tPad b;\n\tGizmo c;\n}\n");
			var candidates = Candidate("1", 1, source, 5, 2, "Mixer") + Candidate("2", 2, source, 6, 2, "Pad") + Candidate("3", 3, source, 7, 2, "Gizmo");
			// Mixer and Gizmo are reported but Pad is not, because Pad's attribute passes false;
			// Gizmo's library reaches the core library through the search path.
			Assert.Equal("0: 1 3", Detect(candidates, MovedTypes(CoreFolder, Extra + ":0", Core + ":0")));
			// Listing Pad after a :1 entry makes Pad the only type reported.
			Assert.Equal("0: 2", Detect(candidates, MovedTypes(null, Core + ":1", "Engine.Input.Pad")));
			// Without a search path, id 3 is not reported.
			Assert.DoesNotContain("3", Detect(candidates, MovedTypes(null, Extra + ":0")).Split(' '));
			// Core is not listed here, so Mixer is not reported; Gizmo still is, with its
			// dependency found in the ref folder.
			Assert.Equal("0: 3", Detect(candidates, MovedTypes(Path.Combine(CoreFolder, "ref"), Extra + ":0")));
		}

		[Fact]
		public void LargeCandidateListsKeepTheErrorsThatMovedTypesExplain()
		{
			var source = Write("A.cs", "using Engine;\nclass A\n{\n\tMixer a;\n}\n");
			// Ids 100 to 599 name no moved type and print nothing, and the two real candidates
			// come after all 500 of them.
			var others = string.Concat(Enumerable.Range(100, 500).Select(i => Candidate(i.ToString(), i, source, 4, 2, "Other" + i)));
			Assert.Equal("0: 1 2", Detect(others + Candidate("1", 1, source, 4, 2, "Mixer") + Candidate("2", 2, source, 1, 7, "Engine")));
		}

		[Fact]
		public void WrongInputGivesItsExitCode()
		{
			var log = Path.Combine(dir, "log.txt");
			var candidates = Write("candidates.txt", Candidate("1", 1, "A.cs", 1, 1, "A"));
			var moved = MovedTypes(CoreFolder, Core + ":0");
			var missing = Path.Combine(dir, "missing.txt");
			// Fewer than four arguments give exit code 3 and a message on standard output.
			Assert.Equal("3: Expecting 4 arguments got 3.", Run(candidates, moved, log));
			// A missing input file gives exit code 1 and prints nothing, and the reason is written
			// to the log.
			Assert.Equal("1: ", Run(missing, moved, log, "0"));
			Assert.Contains($"Invalid candidate file path: '{missing}'", File.ReadAllText(log));
			Assert.Equal("1: ", Run(candidates, missing, log, "0"));
			// A record that stops after its source line gives exit code 2.
			Assert.Equal("2: ", Run(Write("short.txt", "1\n1\nA.cs\n"), moved, log, "0"));
		}

		[Fact]
		public void LogKeepsRunsAtItsThresholdUntilItPassesFourMegabytes()
		{
			var source = Write("A.cs", "using Engine;\nclass A\n{\n\tMixer a;\n}\n");
			var candidates = Candidate("1", 1, source, 4, 2, "Mixer");
			var log = Path.Combine(dir, "log.txt");
			// The first run uses the default level and the second uses debug; both log their start
			// and their timing, but the candidate's ID line appears only once, from the debug run.
			Detect(candidates);
			logLevel = "debug";
			Detect(candidates);
			var text = File.ReadAllText(log);
			Assert.Equal(2, Regex.Matches(text, "Starting ").Count);
			Assert.Equal(2, Regex.Matches(text, "candidates check time").Count);
			Assert.Single(Regex.Matches(text, "ID: 1"));
			// A log of 4 MiB plus one byte is cleared on the next run, and a successful run at
			// Error then writes nothing to it.
			File.WriteAllText(log, new string('x', 4 * 1024 * 1024 + 1));
			logLevel = "Error";
			Assert.Equal("0: 1", Detect(candidates));
			Assert.Equal("", File.ReadAllText(log));
		}

		[Fact]
		public void CandidateSymbolsAndReferencesAreRead()
		{
			const string text = "using Engine;\nclass A\n{\n#if B\n\tMixer a;\n#endif\n}\n";
			var with = Write("With.cs", text);
			var without = Write("Without.cs", text);
			// Mixer sits inside #if B, so only the candidate whose symbols define B is reported.
			Assert.Equal("0: 1", Detect(Candidate("1", 1, with, 5, 2, "Mixer", new[] { "A", "B" }, new[] { Core, Extra })
				+ Candidate("2", 2, without, 5, 2, "Mixer")));
		}

		[Fact]
		public void NamesAtThePositionReachMovedTypesOnlyThroughTheirOldNamespace()
		{
			var source = Write("A.cs", "using M = Engine.Mixer;\nclass A\n{\n\tEngine.Mixer a;\n\tM b;\n\tEngine.Legacy.Holder<int> c;\n"
				+ "\tEngine.Audio.Mixer d;\n\tint e = Engine.Mixer.Volume;\n}\n");
			// Each column points at a name: fields a, c and e and the alias M reach Mixer or
			// Holder through the old namespace and are reported, while d goes through Engine.Audio
			// and is not.
			Assert.Equal("0: 1 2 3 5", Detect(Candidate("1", 1, source, 4, 9, "Mixer") + Candidate("2", 2, source, 5, 2, "M")
				+ Candidate("3", 3, source, 6, 16, "Holder<>") + Candidate("4", 4, source, 7, 15, "Mixer") + Candidate("5", 5, source, 8, 17, "Mixer")));
		}
	}
}
