// Stand-in for the VBA engine of Excel: runs the procedures of a VBA add-in's module (.bas
// source, which the build ships as the .xlam). Only the statement forms that module uses:
// module-level variables, Sub with (optional) parameters, Set x = name, If Not x Is Nothing Then
// ... End If, and a method call on an object (obj.Method), late-bound like VBA's Object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Excel;

namespace ExcelStub
{
    public partial class VbaModule
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        private const string Name = @"([A-Za-z_][A-Za-z0-9_]*)";
        private static readonly Regex SkipLine = new Regex(@"^(Attribute\s|Option\s)", Options);
        private static readonly Regex VariableLine = new Regex(@"^(?:Dim|Private|Public)\s+" + Name + @"(?:\s+As\s+\w+)?$", Options);
        private static readonly Regex SubLine = new Regex(@"^(?:(?:Public|Private)\s+)?Sub\s+" + Name + @"\s*\((.*)\)$", Options);
        private static readonly Regex ParameterText = new Regex(@"^(Optional\s+)?(?:(?:ByVal|ByRef)\s+)?" + Name + @"(?:\s+As\s+\w+)?(?:\s*=\s*Nothing)?$", Options);
        private static readonly Regex SetLine = new Regex(@"^Set\s+" + Name + @"\s*=\s*" + Name + "$", Options);
        private static readonly Regex IfLine = new Regex(@"^If\s+Not\s+" + Name + @"\s+Is\s+Nothing\s+Then$", Options);
        private static readonly Regex CallLine = new Regex(@"^" + Name + @"\." + Name + "$", Options);

        private readonly Dictionary<string, object> _variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Procedure> _procedures = new Dictionary<string, Procedure>(StringComparer.OrdinalIgnoreCase);

        // The module's statements reach no Excel object of their own, so app is not kept.
        public static VbaModule Load(Application app, string path)
        {
            VbaModule module = new VbaModule();
            module.Parse(File.ReadAllLines(path), Path.GetFileName(path));
            return module;
        }

        /// Runs a Sub as Application.Run does; missing trailing arguments must be Optional.
        public object Invoke(string procedure, params object[] args)
        {
            Procedure proc;
            if (!_procedures.TryGetValue(procedure, out proc))
            {
                throw new ArgumentException("The macro '" + procedure + "' cannot be found.");
            }
            args = args ?? new object[0];
            if (args.Length > proc.Parameters.Count)
            {
                throw new ArgumentException("Wrong number of arguments for " + procedure);
            }
            Dictionary<string, object> locals = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < proc.Parameters.Count; i++)
            {
                if (i >= args.Length && !proc.Optional[i])
                {
                    throw new ArgumentException("Argument not optional: " + proc.Parameters[i]);
                }
                locals[proc.Parameters[i]] = i < args.Length ? args[i] : null;
            }
            Run(proc.Body, locals);
            return null;
        }

        private void Run(List<Statement> body, Dictionary<string, object> locals)
        {
            foreach (Statement statement in body)
            {
                switch (statement.Kind)
                {
                    case StatementKind.Set:
                        object value = statement.Name2.Equals("Nothing", StringComparison.OrdinalIgnoreCase)
                            ? null : Read(statement.Name2, locals);
                        if (locals.ContainsKey(statement.Name))
                        {
                            locals[statement.Name] = value;
                        }
                        else
                        {
                            Read(statement.Name, locals);
                            _variables[statement.Name] = value;
                        }
                        break;
                    case StatementKind.IfNotNothing:
                        if (Read(statement.Name, locals) != null)
                        {
                            Run(statement.Body, locals);
                        }
                        break;
                    case StatementKind.Call:
                        object target = Read(statement.Name, locals);
                        if (target == null)
                        {
                            throw new NullReferenceException("Object variable or With block variable not set");
                        }
                        try
                        {
                            target.GetType().InvokeMember(statement.Name2,
                                BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase,
                                null, target, new object[0]);
                        }
                        catch (TargetInvocationException e)
                        {
                            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                        }
                        break;
                }
            }
        }

        private object Read(string name, Dictionary<string, object> locals)
        {
            object value;
            if (locals.TryGetValue(name, out value) || _variables.TryGetValue(name, out value))
            {
                return value;
            }
            // In this stub, an undeclared name fails only when its statement runs. VBA, by
            // contrast, reports Variable not defined when it compiles a module that has Option
            // Explicit, and without that option it creates the variable implicitly.
            throw new ArgumentException("Variable not defined: " + name);
        }

        private void Parse(string[] lines, string file)
        {
            Procedure current = null;
            Stack<List<Statement>> blocks = new Stack<List<Statement>>();
            for (int n = 0; n < lines.Length; n++)
            {
                string line = lines[n];
                // Everything from the first apostrophe on is dropped, even an apostrophe inside a
                // string literal, which VBA would keep as text. Rem comments and lines continued
                // with a trailing " _" are not handled, so they fail as unsupported statements,
                // though VBA accepts both.
                int quote = line.IndexOf('\'');
                if (quote >= 0)
                {
                    line = line.Substring(0, quote);
                }
                line = line.Trim();
                Match m;
                if (line.Length == 0 || SkipLine.IsMatch(line))
                {
                    continue;
                }
                if (current == null)
                {
                    if ((m = VariableLine.Match(line)).Success)
                    {
                        _variables[m.Groups[1].Value] = null;
                        continue;
                    }
                    if ((m = SubLine.Match(line)).Success)
                    {
                        Procedure procedure = new Procedure();
                        foreach (string parameter in m.Groups[2].Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            Match p = ParameterText.Match(parameter.Trim());
                            if (!p.Success)
                            {
                                procedure = null;
                                break;
                            }
                            procedure.Optional.Add(p.Groups[1].Success);
                            procedure.Parameters.Add(p.Groups[2].Value);
                        }
                        if (procedure != null)
                        {
                            current = procedure;
                            _procedures[m.Groups[1].Value] = current;
                            blocks.Push(current.Body);
                            continue;
                        }
                    }
                }
                else if (line.Equals("End Sub", StringComparison.OrdinalIgnoreCase) && blocks.Count == 1)
                {
                    blocks.Pop();
                    current = null;
                    continue;
                }
                else if (line.Equals("End If", StringComparison.OrdinalIgnoreCase) && blocks.Count > 1)
                {
                    blocks.Pop();
                    continue;
                }
                else if ((m = SetLine.Match(line)).Success)
                {
                    blocks.Peek().Add(new Statement { Kind = StatementKind.Set, Name = m.Groups[1].Value, Name2 = m.Groups[2].Value });
                    continue;
                }
                else if ((m = IfLine.Match(line)).Success)
                {
                    Statement statement = new Statement { Kind = StatementKind.IfNotNothing, Name = m.Groups[1].Value, Body = new List<Statement>() };
                    blocks.Peek().Add(statement);
                    blocks.Push(statement.Body);
                    continue;
                }
                else if ((m = CallLine.Match(line)).Success)
                {
                    blocks.Peek().Add(new Statement { Kind = StatementKind.Call, Name = m.Groups[1].Value, Name2 = m.Groups[2].Value });
                    continue;
                }
                throw new FormatException(string.Format("{0} line {1}: unsupported statement: {2}", file, n + 1, line));
            }
            if (current != null)
            {
                throw new FormatException(file + ": missing End Sub");
            }
        }

        private enum StatementKind { Set, IfNotNothing, Call }

        private class Statement
        {
            public StatementKind Kind;
            public string Name;
            public string Name2;
            public List<Statement> Body;
        }

        private class Procedure
        {
            public readonly List<string> Parameters = new List<string>();
            public readonly List<bool> Optional = new List<bool>();
            public readonly List<Statement> Body = new List<Statement>();
        }
    }
}
