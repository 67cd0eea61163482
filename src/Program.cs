/*
 * Reads a candidate file of compiler errors plus a file describing types that carry UnityEngine's
 * MovedFromAttribute, and prints the error ids that look caused by a type whose namespace changed.
 * Main starts the moved-type parse as a task, parses the candidate response file, then builds one
 * Roslyn syntax tree per source file in parallel, using each file's preprocessor symbols and
 * references. Candidates are then checked in parallel: a walker collects the identifiers and
 * namespaces in scope at the error position, and FindTypeWithChangedNamespaceFor matches them
 * against the moved types. At most one error id per assembly id is written to stdout, and phase
 * timings are always logged in the finally block.
 */
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace APIUpdater.NonObsoleteApiUpdaterDetector
{
    class Program
    {
        /// <summary>
        /// Size threshold for the log file, 4 * 1024 * 1024 = 4,194,304 bytes; LogFileModeFor
        /// truncates a larger existing log instead of appending to it.
        /// </summary>
        private readonly static int FourMegabytes = 4 * 1024 * 1024;

        public static async Task<int> Main(string[] args)
        {
            // Taken as early as possible so the finally block can report startup time as the
            // difference from the launch ticks passed in args[3].
            long startupTicks = DateTime.Now.Ticks;

            // Extra arguments beyond the fourth are ignored; with fewer than four, the program
            // exits with code 3 before any log file is opened.
            if (args.Length < 4)
            {
                Console.WriteLine($"Expecting 4 arguments got {args.Length}.");
                return (int)ExitCode.NotEnoughArguments;
            }

            var candidatesFilePath = args[0];
            var movedTypeFilePath = args[1];
            var logFilePath = args[2];
            long launchTime = long.Parse(args[3]);

            // The log writer is opened before the try, so a failure here is not covered by the
            // finally block that logs timings and flushes.
            var logFileMode = LogFileModeFor(logFilePath);
            var logWriter = new StreamWriter(File.Open(logFilePath, logFileMode));
            var logger = Utils.LoggerWithLogLevelFromEnvironmentVarFor("api-updater (non-obsolete-error-filter)", LogLevel.Info, (logLevel, p) => new TextWriterLogger(logWriter, logLevel, p));

            // -1 marks a phase that never finished, so an early return or exception shows up as
            // -1ms in the final timing report.
            long movedTypeParseTime = -1, candidatesParseTime = -1, csharpParseTime = -1, candidatesCheckTime = -1, writeResultConsoleTime = -1;

            try
            {
                logger.Log(LogLevel.Info, $"{DateTime.Now} : Starting {Environment.GetCommandLineArgs()[0]}");

                if (!File.Exists(candidatesFilePath))
                {
                    logger.Log(LogLevel.Error, $"Invalid candidate file path: '{candidatesFilePath}'");
                    return (int)ExitCode.FileNotFound;
                }

                if (!File.Exists(movedTypeFilePath))
                {
                    logger.Log(LogLevel.Error, $"Invalid file path: '{movedTypeFilePath}'");
                    return (int)ExitCode.FileNotFound;
                }

                var sw = System.Diagnostics.Stopwatch.StartNew();

                // The task is not awaited until candidate checking needs it, so moved-type parsing
                // overlaps the candidate and C# parsing; movedTypeParseTime measures only
                // obtaining the task.
                var extraInfoTask = ExtraInfoParser.ParseAsync(movedTypeFilePath, logger);

                sw.Stop();
                movedTypeParseTime = sw.ElapsedMilliseconds;
                sw.Restart();

                var responseFile = ResponseFile.Parse(candidatesFilePath);
                if (!responseFile.IsValid)
                {
                    logger.Log(LogLevel.Error, $"Invalid candidate file contents: '{candidatesFilePath}'");
                    return (int)ExitCode.InvalidCandidateFileFormat;
                }

                sw.Stop();
                candidatesParseTime = sw.ElapsedMilliseconds;
                sw.Restart();

                // Keys compare case-insensitively, so paths that differ only by case share one
                // entry; TryAdd keeps whichever tree was added first.
                var syntaxTrees = new ConcurrentDictionary<string, System.Collections.Immutable.ImmutableArray<SyntaxTree>>(StringComparer.OrdinalIgnoreCase);
                var groupedBySource = responseFile.Candidates.GroupBy(c => c.fullPath);
                Parallel.ForEach(groupedBySource, (g) =>
                {
                    var source = g.Key;
                    // The preprocessor symbols and assembly references of the first candidate in
                    // each group are used for the whole file.
                    var symbols = g.First().symbols;
                    var metadataReferences = AssemblyReferencesFrom(g.First().assemblyRefs);
                    // Passing the symbols as preprocessor symbols makes #if regions parse the way
                    // the failing compile saw them.
                    var parseOptions = new CSharpParseOptions(LanguageVersion.Latest, DocumentationMode.Parse, SourceCodeKind.Regular, symbols);
                    var inTree = SyntaxFactory.ParseSyntaxTree(File.ReadAllText(source), parseOptions);
                    // The compilation's SyntaxTrees holds the single parsed tree. The reference
                    // paths are read only when the compilation enumerates them.
                    var comp = CSharpCompilation.Create("Dummy", new[] { inTree }, metadataReferences);
                    syntaxTrees.TryAdd(g.Key, comp.SyntaxTrees);
                });

                // The stopwatch is read without stopping, which does not affect the value and is
                // restarted below.
                csharpParseTime = sw.ElapsedMilliseconds;

                var errorsToReport = new ConcurrentBag<string>();
                // Used as a concurrent set of assembly ids that already produced a reported error;
                // the stored values are always null.
                var processedAssemblies = new ConcurrentDictionary<long, object>();

                sw.Restart();

                var extraInfo = await extraInfoTask;
                IEnumerable<Candidate> toBeChecked = responseFile.Candidates;

                // Above 500 candidates, keep only those whose entityName matches some moved type
                // by simple name or occurs inside its moved-from namespace. For example, "Foo.Bar"
                // is kept if a moved type is named Bar.
                if (responseFile.Candidates.Count > 500)
                {
                    toBeChecked = responseFile.Candidates.Where(candidate => extraInfo.Types.Any((t) =>
                    {
                        return (TypeNameMatches(t, candidate.entityName) ||
                            ContainsPartOfOriginalNamespace(extraInfo.CustomAttributeDataFor(t), candidate.entityName));
                    })).ToList();
                }

                sw.Restart();

                Parallel.ForEach(toBeChecked, (candidate) =>
                {
                    // long.Parse throws if the assembly id line is not numeric.
                    long assemblyId = long.Parse(candidate.assemblyId);

                    // Once an error from this assembly has been reported, further candidates from
                    // it are skipped. The check is repeated inside the loop because other threads
                    // may add the id meanwhile.
                    if (processedAssemblies.ContainsKey(assemblyId))
                        return;

                    // Candidate positions are 1-based, while the walker is given 0-based
                    // positions, as Roslyn line spans use.
                    int errorLine = candidate.line - 1;
                    int errorColumn = candidate.column - 1;

                    foreach (var tree in syntaxTrees[candidate.fullPath])
                    {
                        if (processedAssemblies.ContainsKey(assemblyId))
                            continue;

                        var typesWalker = new InvalidTypeOrNamespaceErrorTypeMapper(errorLine, errorColumn, candidate.entityName);
                        typesWalker.Visit(tree.GetRoot());

                        var info = new NonObsoleteErrorInfo
                        {
                            errorId = candidate.errorId,
                            identifiers = typesWalker.Identifiers,
                            namespacesInScope = typesWalker.NamespacesInScope
                        };

                        var typeFound = FindTypeWithChangedNamespaceFor(info, extraInfo);
                        if (typeFound != null)
                        {
                            // TryAdd succeeds for only one thread per assembly id, so even
                            // concurrent matches report a single error id per assembly.
                            if (processedAssemblies.TryAdd(assemblyId, null))
                                errorsToReport.Add(info.errorId);
                        }
                    }
                });

                sw.Stop();
                candidatesCheckTime = sw.ElapsedMilliseconds;
                sw.Restart();

                // ConcurrentBag has no defined enumeration order, so the order of printed ids can
                // vary between runs.
                foreach (var errorId in errorsToReport)
                {
                    logger.Log(LogLevel.Debug, $"ID: {errorId}");
                    Console.WriteLine(errorId);
                }

                sw.Stop();
                writeResultConsoleTime = sw.ElapsedMilliseconds;
            }
            finally
            {
                // Runs on early returns and exceptions too. Startup time is startupTicks minus the
                // launch ticks, converted to milliseconds.
                logger.Log(LogLevel.Info, $@"{Environment.NewLine}----------------------------------{Environment.NewLine}" +
                    $@"jit/startup time      : {TimeSpan.FromTicks(startupTicks - launchTime).TotalMilliseconds}ms{Environment.NewLine}" +
                    $@"moved types parse time: {movedTypeParseTime}ms{Environment.NewLine}" +
                    $@"candidates parse time : {candidatesParseTime}ms{Environment.NewLine}" +
                    $@"C# parse time         : {csharpParseTime}ms{Environment.NewLine}" +
                    $@"candidates check time : {candidatesCheckTime}ms{Environment.NewLine}" +
                    $@"console write time    : {writeResultConsoleTime}ms{Environment.NewLine}"
                );

                logWriter.Flush();
            }

            return (int)ExitCode.Success;
        }

        /// <summary>
        /// Compares only the last dotted segment of the candidate with the type's simple name.
        /// Generic names drop the arity suffix and gain "&lt;&gt;", so type "List`1" matches
        /// candidate "System.List&lt;&gt;", but not "List".
        /// </summary>
        private static bool TypeNameMatches(Type typeToCheck, string candidate)
        {
            int lastNamespaceDotIdx = candidate.LastIndexOf('.');
            var candidateStrippedNamespace = lastNamespaceDotIdx == -1
                ? candidate : candidate.Substring(lastNamespaceDotIdx + 1);
            var typeName = typeToCheck.IsGenericType
                ? $"{typeToCheck.Name.Substring(0, typeToCheck.Name.IndexOf('`'))}<>" : typeToCheck.Name;
            return typeName == candidateStrippedNamespace;
        }

        /// <summary>
        /// Returns CreateNew when the log file is missing, Truncate when it exceeds FourMegabytes,
        /// and Append otherwise.
        /// </summary>
        private static FileMode LogFileModeFor(string logFilePath)
        {
            if (!File.Exists(logFilePath))
                return FileMode.CreateNew;
            else if (new FileInfo(logFilePath).Length > FourMegabytes)
                return FileMode.Truncate;
            else
                return FileMode.Append;
        }

        /// <summary>
        /// For each namespace in scope, identifier and moved type, walks the identifier's parts
        /// while growing a qualified prefix. With namespace "A" and parts ["B","C"], part "B" is
        /// tested against "A" and part "C" against "A.B". A type whose current namespace equals the
        /// prefix ends the whole search with null. A type whose moved-from namespace equals the
        /// prefix is returned.
        /// </summary>
        private static Type FindTypeWithChangedNamespaceFor(NonObsoleteErrorInfo errorInfo, TypesWithMovedFromAttribute movedTypes)
        {
            foreach (var nsInScope in errorInfo.namespacesInScope)
            {
                foreach (var identifier in errorInfo.identifiers)
                {
                    foreach (var type in movedTypes.Types)
                    {
                        // The prefix restarts from the namespace in scope for every moved type.
                        var fullIdParsed = nsInScope;

                        // foreach identifier part walk
                        foreach (var part in identifier.Parts)
                        {
                            if ((type.Name == part) && (type.Namespace == fullIdParsed))
                            {
                                // Type are not changed.
                                return null;
                            }
                            else if (type.Name == part && MatchesOriginalNamespace(movedTypes.CustomAttributeDataFor(type), fullIdParsed))
                            {
                                return type;
                            }

                            // An empty namespace stands for the global one, so the first part
                            // becomes the prefix without a leading dot.
                            fullIdParsed = string.IsNullOrEmpty(fullIdParsed) ? part : fullIdParsed + "." + part;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// With one constructor argument, the namespace is read from argument 0, otherwise from
        /// argument 1. This test is a substring match, so "Engine" matches "UnityEngine.UI".
        /// </summary>
        private static bool ContainsPartOfOriginalNamespace(CustomAttributeData customAttributeData, string namespaceName)
        {
            return customAttributeData.ConstructorArguments.Count == 1 ?
                ((string)customAttributeData?.ConstructorArguments[0].Value).Contains(namespaceName) :
                ((string)customAttributeData?.ConstructorArguments[1].Value).Contains(namespaceName);
        }

        /// <summary>
        /// Same argument selection as ContainsPartOfOriginalNamespace, but requires exact equality
        /// with the namespace.
        /// </summary>
        private static bool MatchesOriginalNamespace(CustomAttributeData customAttributeData, string namespaceName)
        {
            return customAttributeData.ConstructorArguments.Count == 1 ?
                (string)customAttributeData?.ConstructorArguments[0].Value == namespaceName :
                (string)customAttributeData?.ConstructorArguments[1].Value == namespaceName;
        }

        /// <summary>
        /// The Select is lazy, so each file is read only when the sequence is enumerated by
        /// CSharpCompilation.Create.
        /// </summary>
        private static IEnumerable<MetadataReference> AssemblyReferencesFrom(IEnumerable<string> references)
        {
            return references.Select((@ref) => MetadataReference.CreateFromFile(@ref));
        }
    }

    /// <summary>
    /// Values returned by Main as the process exit code.
    /// </summary>
    enum ExitCode
    {
        Success = 0,
        FileNotFound = 1,
        InvalidCandidateFileFormat = 2,
        NotEnoughArguments = 3,
    }

    /// <summary>
    /// One located error: the walker's identifiers and the namespaces in scope at the error
    /// position, plus its id.
    /// </summary>
    struct NonObsoleteErrorInfo
    {
        public string errorId;
        public IEnumerable<string> namespacesInScope;
        public IEnumerable<Identifier> identifiers;
    }

    /// <summary>
    /// A dotted name split into segments. ToString joins them with '.'.
    /// </summary>
    struct Identifier
    {
        public List<string> Parts;

        public override string ToString()
        {
            return string.Join(".", Parts.ToArray());
        }

        /// <summary>
        /// Example: parts ["B","C"] with prefix "A" give "A.B.C".
        /// </summary>
        public string ToStringStartingWith(string prefix) => $"{prefix}.{ToString()}";
    }

    class ResponseFile
    {
        public bool IsValid { get; }
        public IReadOnlyList<Candidate> Candidates { get; }

        private ResponseFile(List<Candidate> candidates, bool isValid)
        {
            Candidates = candidates;
            IsValid = isValid;
        }

        /// <summary>
        /// Entries are separated by blank lines. Each holds the error id, assembly id, path, line,
        /// column and entity name, then a symbol count with that many symbols, then a reference
        /// count with that many reference paths.
        /// </summary>
        public static ResponseFile Parse(string filePath)
        {
            var validFormat = true;
            var contents = File.ReadAllLines(filePath);
            var list = new List<Candidate>();
            int i = 0;
            while (i < contents.Length)
            {
                // Empty lines separate entries.
                if (string.IsNullOrWhiteSpace(contents[i]))
                {
                    ++i;
                    continue;
                }

                // Made sure we have enough lines to parse.
                // If this breaks the candidates generation/parsing got corrupted.
                // 7 is the total number of simple items we are to parse.
                if (i + 7 > contents.Length)
                {
                    validFormat = false;
                    break;
                }

                var refs = new List<string>();
                // The initializer runs in order, so all reads using i happen before ParseSymbols
                // advances i by the symbol count.
                var candidate = new Candidate
                {
                    errorId = contents[i],
                    assemblyId = contents[i + 1],
                    fullPath = contents[i + 2],
                    line = int.Parse(contents[i + 3]),
                    column = int.Parse(contents[i + 4]),
                    entityName = contents[i + 5],
                    symbols = ParseSymbols(contents, i + 6, ref i),
                    assemblyRefs = refs
                };

                // After i moved by the symbol count, i+7 is the reference-count line. With 2
                // symbols, it is the original i+9, and i += 8 then lands on the first reference
                // path.
                var totalRefs = int.Parse(contents[i + 7]);
                i += 8;
                for (int refCount = 0; refCount < totalRefs; ++i, ++refCount)
                {
                    refs.Add(contents[i]);
                }

                list.Add(candidate);
            }

            return new ResponseFile(list, validFormat);
        }

        /// <summary>
        /// Reads the count at symbolCountIndex and the lines after it. It advances the caller's
        /// index only by the symbol count; the fixed offsets in Parse account for the count line
        /// itself.
        /// </summary>
        private static IReadOnlyList<string> ParseSymbols(string[] contents, int symbolCountIndex, ref int index)
        {
            var symbols = new List<string>();
            var symbolCount = int.Parse(contents[symbolCountIndex]);
            for (int count = 0; count < symbolCount; ++count)
            {
                symbols.Add(contents[++symbolCountIndex]);
            }

            index += symbolCount;

            return symbols;
        }
    }

    /// <summary>
    /// Moved types plus a per-type cache of their MovedFromAttribute data, read concurrently from
    /// the checking loop.
    /// </summary>
    class TypesWithMovedFromAttribute
    {
        public readonly IList<Type> Types;

        readonly ConcurrentDictionary<Type, CustomAttributeData> _customAttributeData = new ConcurrentDictionary<Type, CustomAttributeData>();

        public TypesWithMovedFromAttribute(IList<Type> types) => Types = types;

        /// <summary>
        /// Absent attributes are cached as null too. Two threads may compute the same entry, and
        /// the later write stores the same result. SingleOrDefault throws if a type has more than
        /// one such attribute.
        /// </summary>
        public CustomAttributeData CustomAttributeDataFor(Type movedType)
        {
            if (!_customAttributeData.TryGetValue(movedType, out var customAttributeData))
            {
                customAttributeData = movedType.GetCustomAttributesData().SingleOrDefault(ca => ca.Constructor.DeclaringType.FullName == "UnityEngine.Scripting.APIUpdating.MovedFromAttribute");
                _customAttributeData[movedType] = customAttributeData;
            }

            return customAttributeData;
        }
    }

    /// <summary>
    /// One candidate error, with fields in the order of its lines in the response file.
    /// </summary>
    struct Candidate
    {
        public string errorId;
        public string assemblyId;
        public string fullPath;
        public int line;
        public int column;
        public string entityName;
        public IReadOnlyList<string> symbols;
        public IReadOnlyList<string> assemblyRefs;
    }
}
