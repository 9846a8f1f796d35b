/*
 * Describes the argument signatures of Excel worksheet functions, loaded once from an embedded
 * resource table that maps each function name to a syntax string. Each function holds one or more
 * Syntax alternatives split on '|'. Each Syntax holds FunctionArgument entries parsed from
 * comma-separated tokens, where a "..." token makes the trailing numbered group repeat without
 * limit. Callers look a function up with GetFunction, then call GetArgument with a position and
 * the call's total argument count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Resources;

namespace MiteFen {

  class FunctionArgument {
    public string Name { get; private set; }
    public FunctionArgumentType Type { get; private set; }
    public char LastChar { get { return Name[Name.Length - 1]; } }
    public ExcelFunction.Syntax Syntax { get; private set; }
    public bool TextContext { get; private set; }

    /// <summary>
    /// Marker characters are stripped repeatedly, so they can stack, and the marker nearest the
    /// name sets the type because it is handled last. With removeIndex one trailing digit 1–9 is
    /// also dropped, so "value1*" becomes "value" with type CanBeArray.
    /// </summary>
    public FunctionArgument(ExcelFunction.Syntax syntax, string text, bool removeIndex = false) {
      Syntax = syntax;
      Name = text;
      Type = FunctionArgumentType.SingleValue;
      while (LastChar == '*' || LastChar == '?' || LastChar == '+' || LastChar == '~') {
        if (LastChar == '+') {
          Type = FunctionArgumentType.Array;
        } else if (LastChar == '?') {
          Type = FunctionArgumentType.Inherited;
        } else if (LastChar == '*') {
          Type = FunctionArgumentType.CanBeArray;
        } else if (LastChar == '~') {
          TextContext = true;
        }
        Name = Name.Substring(0, Name.Length - 1);
      }
      if (removeIndex && "123456789".IndexOf(LastChar) >= 0) {
        Name = Name.Substring(0, Name.Length - 1);
      }
    }

    /// <summary>
    /// Names a repeated argument by appending the index to the source name, so "value" with 3
    /// becomes "value3".
    /// </summary>
    public FunctionArgument(FunctionArgument source, int newIndex) {
      Syntax = source.Syntax;
      Name = source.Name + newIndex;
      Type = source.Type;
    }

    public FunctionArgument(ExcelFunction.Syntax syntax, string text, FunctionArgumentType type) {
      Syntax = syntax;
      Name = text;
      Type = type;
    }
  }

  class ExcelFunction {
    static Dictionary<string, ExcelFunction> Dictionary = new Dictionary<string, ExcelFunction>(50);
    static ExcelFunction UnknownFunction;

    public string Name { get; private set; }
    public bool IsSingleValueFunction { get; private set; }
    public bool IsBooleanFunction { get; private set; }
    public bool AllArgsEquivalent { get; private set; }
    public bool HaveInheritedArgs { get; private set; }
    public bool IsUnknown { get; private set; }

    List<Syntax> _syntaxes = new List<Syntax>();

    /// <summary>
    /// UnknownFunction has a null syntax, so its one empty Syntax falls back to a generic "arg N"
    /// name for every position. Dictionary.Add throws on a duplicate key, so names must be unique
    /// after their suffixes are stripped.
    /// </summary>
    static ExcelFunction() {
      UnknownFunction = new ExcelFunction("<default>", null) { IsUnknown = true };
      var reader = new ResourceReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(typeof(Manager).Namespace + ".ExcelFunctions.resources"));
      var enumerator = reader.GetEnumerator();
      while (enumerator.MoveNext()) {
        var function = new ExcelFunction((string)enumerator.Key, (string)enumerator.Value);
        Dictionary.Add(function.Name, function);
      }
    }

    ExcelFunction(string name, string syntax) {
      // '&' is checked before '$', so a key ending in "$&" sets both flags.
      if (name.EndsWith("&")) {
        IsBooleanFunction = true;
        name = name.Substring(0, name.Length - 1);
      }
      if (name.EndsWith("$")) {
        IsSingleValueFunction = true;
        name = name.Substring(0, name.Length - 1);
      }
      Name = name;
      if (!String.IsNullOrEmpty(syntax)) {
        foreach (var s in syntax.Split('|')) {
          _syntaxes.Add(new Syntax(s));
        }
      } else {
        _syntaxes.Add(new Syntax(null));
      }
      AllArgsEquivalent = _syntaxes.Count == 1 && _syntaxes[0].AllArgsEquivalent;
      HaveInheritedArgs = _syntaxes[0].HaveInheritedArgs;
    }

    public static ExcelFunction GetFunction(string name) {
      if (Dictionary.ContainsKey(name)) {
        return Dictionary[name];
      }
      return UnknownFunction;
    }

    public FunctionArgument GetArgument(int index, int total) {
      // SWITCH takes value/result pairs after its first argument, so an odd count after it makes
      // the last argument the default. For example, a total of 6 leaves 5, so index 5 is the
      // default; a total of 5 leaves 4 and has no default.
      if (Name == "SWITCH" && index == total - 1 && ((total - 1) % 2) > 0) { // The default argument
        return new FunctionArgument(_syntaxes[0], "default", FunctionArgumentType.Inherited);
      }
      // The first alternative with at least as many arguments as the call wins, and the last is
      // the fallback. With syntaxes of 2 and 4 arguments, a total of 3 picks the second, and so
      // does a total of 5.
      if (_syntaxes.Count > 1) {
        for (int i = 0; i < _syntaxes.Count; i++) {
          if (total <= _syntaxes[i].NumArgs || i == _syntaxes.Count - 1) {
            return _syntaxes[i].GetArgument(index);
          }
        }
      }
      return _syntaxes[0].GetArgument(index);
    }

    public class Syntax {
      public int NumArgs { get { return _args.Count; } }
      public bool AllArgsEquivalent { get; private set; }
      public bool HaveInheritedArgs { get; private set; }

      List<FunctionArgument> _args = new List<FunctionArgument>();
      List<FunctionArgument> _period;
      int _lastExplicitIndex;

      public bool UnlimitedArguments { get { return _period != null; } }
      public bool HaveSingleValueArgs { get; private set; }

      /// <summary>
      /// "..." repeats the trailing tokens whose final digit matches the token before it, and
      /// parsing stops there. "criteria_range1,criteria1,..." gives _lastExplicitIndex 1 and period
      /// [criteria_range, criteria]. If that token has no digit, no period is made.
      /// </summary>
      public Syntax(string syntax) {
        if (syntax != null) {
          var s = syntax.Split(',');
          for (int index = 0; index < s.Length; index++) {
            if (s[index] != "...") {
              _args.Add(new FunctionArgument(this, s[index]));
            } else if (index > 0) {
              int i = index - 1;
              var lastArg = new FunctionArgument(this, s[i]);
              if ("123456789".IndexOf(lastArg.LastChar) < 0) {
                break;
              }
              _period = new List<FunctionArgument>();
              _lastExplicitIndex = System.Convert.ToInt32(lastArg.LastChar.ToString());

              int start = i;
              while (start > 0 && new FunctionArgument(this, s[start - 1]).LastChar == lastArg.LastChar) start--;

              for (int j = start; j <= i; j++) {
                _period.Add(new FunctionArgument(this, s[j], true));
              }

              break;
            }
          }
          // Fixed arguments must share a name once one trailing digit is removed, as in
          // "number1,number2". An empty list counts as true.
          AllArgsEquivalent = true;
          string t = null, name = null;
          for (int i = 0; i < _args.Count; i++) {
            name = _args[i].Name;
            if ("123456789".IndexOf(name[name.Length - 1]) >= 0) {
              name = name.Substring(0, name.Length - 1);
            }
            if (t == null) {
              t = name;
            } else if (t != name) {
              AllArgsEquivalent = false;
              break;
            }
          }
          HaveInheritedArgs = _args.Any(a => a.Type == FunctionArgumentType.Inherited);
          HaveSingleValueArgs = _args.Any(a => a.Type == FunctionArgumentType.SingleValue);
        }
      }

      /// <summary>
      /// Past the fixed arguments the period cycles. With 2 fixed arguments, period
      /// [criteria_range, criteria] and _lastExplicitIndex 1, index 4 gives q 1 and p 0, so the
      /// result is "criteria_range3". Without a period the fallback's '*' makes it CanBeArray.
      /// </summary>
      public FunctionArgument GetArgument(int index) {
        if (index < _args.Count) {
          return _args[index];
        }
        if (index >= _args.Count && _period != null) {
          int p;
          int q = Math.DivRem(index - _args.Count, _period.Count, out p);
          return new FunctionArgument(_period[p], (q + _lastExplicitIndex + 1));
        }
        return new FunctionArgument(this, "arg " + (index + 1) + "*");
      }
    }
  }
}
