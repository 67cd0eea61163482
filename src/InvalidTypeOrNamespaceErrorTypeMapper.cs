/*
 * Walks a C# syntax tree to collect the names that an invalid type or namespace error at a given
 * line and column could refer to, as Identifier part lists with generic names rewritten to their
 * arity form. A name is recorded when its span covers the error column on that line. Once a using
 * directive matching the position and entity name has been seen, qualified names and identifiers
 * are recorded wherever they appear. Attribute names are recorded regardless of position. Alias
 * directives are remembered so alias names expand to their targets, and the using directives
 * gathered along the way feed NamespacesInScope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace APIUpdater.NonObsoleteApiUpdaterDetector
{
	class InvalidTypeOrNamespaceErrorTypeMapper : CSharpSyntaxWalker
	{
		/// <summary>
		/// Set by the first using directive that matches the error; from then on later using
		/// directives are ignored and visited names are collected regardless of position.
		/// </summary>
		private bool _isOffendingUsing;

		private readonly int _line;
		private readonly int _column;
		private readonly string _entityName;

		internal HashSet<Identifier> Identifiers { get; } = new HashSet<Identifier>();
		private HashSet<UsingDirectiveSyntax> usings = new HashSet<UsingDirectiveSyntax>();
		IDictionary<string, string> aliases = new Dictionary<string, string>();

		/// <summary>
		/// Ends with an empty string. After an offending using, this holds at most that using,
		/// since usings is cleared and later directives return early.
		/// </summary>
		public IEnumerable<string> NamespacesInScope => usings.Select(ns => ns.Name.ToFullString()).Concat(new[] { string.Empty });

		public InvalidTypeOrNamespaceErrorTypeMapper(int line, int column, string entityName)
			: base(SyntaxWalkerDepth.Node)
		{
			_line = line;
			_column = column;
			_entityName = entityName;
		}

		public override void VisitAttribute(AttributeSyntax node)
		{
			var attributeName = node.Name.ToFullString();
			// Attributes are recorded with the Attribute suffix appended, e.g. [Serializable]
			// gives SerializableAttribute.
			if (!attributeName.EndsWith("Attribute")) attributeName += "Attribute";
			AddIdentifierFromString(attributeName, 0);
			base.VisitAttribute(node);
		}

		public override void VisitQualifiedName(QualifiedNameSyntax node)
		{
			if (_isOffendingUsing || MatchesPosition(node.GetLocation().GetLineSpan()))
			{
				AddIdentifierFromString(node.ToString(), 0);
			}
			base.VisitQualifiedName(node);
		}

		public override void VisitIdentifierName(IdentifierNameSyntax node)
		{
			if (_isOffendingUsing || MatchesPosition(node.GetLocation().GetLineSpan()))
			{
				var identifier = new Identifier {Parts = new List<string>()};
				AddIdentifierPartsTakingAliasesIntoAccount(ref identifier, node.Identifier.Text);
				Identifiers.Add(identifier);
			}
		}

		/// <summary>
		/// Walks the chain from the rightmost name leftwards, prepending each name, so for A.B.C
		/// the loop builds [B, C] and the leftmost identifier A is prepended last, giving [A, B,
		/// C].
		/// </summary>
		public override void VisitMemberAccessExpression(MemberAccessExpressionSyntax memberReferenceExpression)
		{
			// possible member reference expression to be reported by invalidtypeorns
			var fqn = new Identifier { Parts = new List<string>(6) };

			var member = memberReferenceExpression;
			var rootMember = member;
			bool hasMatched = false;
			while (member != null)
			{
				if (!hasMatched && MatchesPosition(member.GetLocation().GetLineSpan()))
					hasMatched = true;
				AddIdentifierPartsTakingAliasesIntoAccount(ref fqn, member.Name.ToFullString());
				rootMember = member;
				member = member.Expression  as MemberAccessExpressionSyntax;
			}
			var start = rootMember.Expression as IdentifierNameSyntax;
			// The chain is recorded when any link or the leftmost identifier covers the error
			// column, or when, after an offending using, the name built with the leftmost
			// identifier starts with that namespace. Otherwise, or when the leftmost part is not a
			// plain identifier, the children are walked normally so nested names can still match.
			if (start == null || 
				(!hasMatched && !MatchesPosition(start.GetLocation().GetLineSpan()) && 
				 !TypeDeclaredInOffendingNamespace(fqn.ToStringStartingWith(start.Identifier.Text))))
			{
				base.VisitMemberAccessExpression(memberReferenceExpression);
				return;
			}

			AddIdentifierPartsTakingAliasesIntoAccount(ref fqn, start.Identifier.Text);
			Identifiers.Add(fqn);
		}

		private bool TypeDeclaredInOffendingNamespace(string candidateFQN)
		{
			// After an offending using, only that using can remain in usings, so this is a prefix
			// test against it alone.
			return _isOffendingUsing && usings.Any(u => candidateFQN.StartsWith(u.Name.ToFullString()));
		}

		public override void VisitUsingDirective(UsingDirectiveSyntax node)
		{
			if (_isOffendingUsing) return;
			if (MatchesUsing(node))
			{
				usings.Clear();
				_isOffendingUsing = true;
			}

			// Alias targets are walked so names inside them can still be collected, and aliased
			// directives are kept out of usings.
			if (node.Alias != null)
			{
				aliases[node.Alias.Name.Identifier.Text] = node.Name.ToFullString();
				node.Name.Accept(this);
			}
			else usings.Add(node);
		}

		public override void VisitNamespaceDeclaration(NamespaceDeclarationSyntax node)
		{
			// Only member declarations are walked, so the namespace's own name and any using
			// directives inside the block are not visited.
			foreach (var member in node.Members)
				member.Accept(this);
		}

		private bool MatchesUsing(UsingDirectiveSyntax @using)
		{
			var usingLocation = @using.GetLocation().GetLineSpan().Span;
			LinePosition usingStart = usingLocation.Start;
			LinePosition usingEnd = usingLocation.End;

			// The directive must start on the error line, enclose the column strictly, and name
			// the entity either as its namespace or as its alias.
			return usingStart.Line == _line && usingStart.Character < _column && 
				usingEnd.Character > _column &&
				(@using.Name.ToFullString() == _entityName || 
					(@using.Alias != null && @using.Alias.Name.ToFullString() == _entityName));
		}

		private bool MatchesPosition(FileLinePositionSpan lineSpan)
		{
			// Start column is inclusive, end column exclusive, and only the start line is compared
			// with the error line.
			return _column >= lineSpan.StartLinePosition.Character &&
				_column < lineSpan.EndLinePosition.Character && lineSpan.StartLinePosition.Line == _line;
		}

		/// <summary>
		/// Inserts at the front, so callers add names right to left. An alias is replaced by its
		/// target's split parts, e.g. with using U = A.B, 'U' inserts [A, B].
		/// </summary>
		private void AddIdentifierPartsTakingAliasesIntoAccount(ref Identifier identifier, string name)
		{
			string aliasedName;
			if (aliases.TryGetValue(name, out aliasedName))
			{
				var parts = SplitIdentifier(aliasedName);
				identifier.Parts.InsertRange(0, parts);
			}
			else
				identifier.Parts.Insert(0, name.Trim());
		}

		/// <summary>
		/// The first part is alias-expanded in front of the middle namespace parts, then the last
		/// part is appended as the type, e.g. 'A.B.C' gives [A, B, C] and a single 'X' gives [X]. A
		/// positive genericTypesCount adds a backtick arity suffix.
		/// </summary>
		private void AddIdentifierFromString(string name, int genericTypesCount)
		{
			var parts = SplitIdentifier(name);

			var identifierName = parts[0];
			var type = parts[parts.Length - 1];
			var namespaces = parts.Skip(1).Take(parts.Length - 2);
			var importedNSs = new Identifier { Parts = namespaces.ToList() };
			if (parts.Length > 1 || genericTypesCount == 0)
				AddIdentifierPartsTakingAliasesIntoAccount(ref importedNSs, identifierName);
			if (genericTypesCount > 0)
				type = type + "`" + genericTypesCount;
			if (parts.Length > 1) importedNSs.Parts.Add(type.Trim());
			Identifiers.Add(importedNSs);
		}

		/// <summary>
		/// Splits on dots outside angle brackets. For 'List&lt;A.B&gt;.Enumerator', the dot at 6
		/// lies inside brackets 4..8, so the scan jumps to 8. The dot at 9 then yields 'List`1',
		/// and the rest gives 'Enumerator'.
		/// </summary>
		private static string[] SplitIdentifier(string identifier)
		{
			int start = 0;
			var parts = new List<string>();

			int index = identifier.IndexOf('.');
			while (index != -1)
			{
				int rightmostClosingGenericsBrace = -1;
				int leftmostOpeningGenericsBrace = identifier.IndexOf('<', start, index - start);
				if (index > leftmostOpeningGenericsBrace && leftmostOpeningGenericsBrace != -1)
					rightmostClosingGenericsBrace = FindClosingGenericBrace(identifier, leftmostOpeningGenericsBrace+1);
				if (index < leftmostOpeningGenericsBrace || leftmostOpeningGenericsBrace == -1)
				{
					parts.Add(identifier.Substring(start, index - start).Trim());
					start = index + 1;
				}
				else if (index > rightmostClosingGenericsBrace)
				{
					parts.Add(MapCSharpGenericNameToReflectionName(identifier.Substring(start, index - start).Trim()));
					start = index + 1;
				}
				else if (rightmostClosingGenericsBrace != -1)
					index = rightmostClosingGenericsBrace;
				
				index = identifier.IndexOf('.', index + 1);
			}
			parts.Add(MapCSharpGenericNameToReflectionName(identifier.Substring(start).Trim()));
			return parts.ToArray();
		}

		/// <summary>
		/// Returns the index of the '&gt;' that balances an already opened '&lt;', or -1 if the
		/// string ends first.
		/// </summary>
		private static int FindClosingGenericBrace(string identifier, int startIndex)
		{
			int searchPosition = startIndex;
			byte counter = 1;
			while (counter > 0 && searchPosition < identifier.Length)
			{
				switch (identifier[searchPosition])
				{
					case '<':
						counter++;
						break;
					case '>':
						counter--;
						break;
				}
				searchPosition++;
			}
			return counter == 0 ? searchPosition - 1 : -1;
		}

		private static string MapCSharpGenericNameToReflectionName(string typeName)
		{
			// strip out generics, so we can go back to the way we worked for reflection by searching for the type simple name.
			var leftAngleBracketLocation = typeName.IndexOf('<');
			if (leftAngleBracketLocation == -1) return typeName;

			var simpleName = typeName.Substring(0, leftAngleBracketLocation);

			leftAngleBracketLocation++;

			byte angleBracketCounter = 1;
			// Counts commas only at bracket depth 1, so 'Dictionary<string, List<int>>' becomes
			// 'Dictionary`2'.
			byte genericParametersCount = 1;
			while (angleBracketCounter > 0 && leftAngleBracketLocation < typeName.Length)
			{
				switch (typeName[leftAngleBracketLocation])
				{
					case '<':
						angleBracketCounter++;
						break;
					case '>':
						angleBracketCounter--;
						break;
					case ',':
						if (angleBracketCounter == 1) 
							genericParametersCount++;
						break;
				}
				leftAngleBracketLocation++;
			}

			return simpleName + "`" + genericParametersCount;
		}
	}
}
