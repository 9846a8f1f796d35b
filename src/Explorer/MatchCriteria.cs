/*
 * Turns a spreadsheet-style criteria value into a match kind, a comparison and a stored match
 * value, then tests cell values against it. The constructor and Reset classify the criteria once.
 * The instance IsMatch method turns each value into a sign relative to the stored value, and
 * MatchByOrder checks that sign against the comparison. The static IsMatch keeps one shared
 * instance and changes it on every call, re-parsing only the criteria while the style and default
 * comparison stay the same.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;


namespace MiteFen.Explorer
{


	internal class MatchCriteria
	{
		public enum MatchStyle
		{
			Regular,
			BoolensAsNumbersAndStringsAsZero, // VLOOKUP, OFFSET
			MatchEmptyCells,
			FormulaComparison // Database Formulas: (>=, <=, ...): empty==0; DCount matches text, numbers and boolean.
		}
        

		/// <summary>
		/// Kind of criteria that Reset recognised; MatchNothing makes IsValid false, so IsMatch
		/// returns false for every value.
		/// </summary>
		private enum MatchType
		{
			MatchNothing,
			MatchString,
			MatchNumber,
			MatchRegex,
			MatchBoolean,
			MatchCVError,
			MatchEmpty,
		}

        #region member variables
		/// <summary>
		/// Reset sets this back to _defaultComparison, and only an operator prefix in Regular-style
		/// string criteria overrides it.
		/// </summary>
		private Comparison _comparison;
		private Comparison _defaultComparison;

		/// <summary>
		/// Holds a double for MatchNumber, a bool for MatchBoolean, the error code for MatchCVError
		/// and a string for MatchString and MatchRegex.
		/// </summary>
		private object _match;
		private MatchType _type;
		private MatchStyle _style;

		private static MatchCriteria _singleton = null;
        #endregion


        #region properties

        public bool IsValid
		{
			get { return _type != MatchType.MatchNothing; }
		}
		#endregion

		/// <summary>
		/// A new instance is built only when style or default comparison differ from the shared
		/// one; otherwise Reset replaces just the criteria state.
		/// </summary>
		public static bool IsMatch( object value, object criteria, MatchStyle style, Comparison defaultComparison = Comparison.Equals )
		{
			if (_singleton == null || _singleton._style != style || _singleton._defaultComparison != defaultComparison)
			{
				_singleton = new MatchCriteria(criteria, style, defaultComparison);
			}
			else
			{
				_singleton.Reset(criteria);
			}

			return _singleton.IsMatch( value );
		}


		public MatchCriteria( object criteria, MatchStyle style, Comparison defaultComparison = Comparison.Equals )
		{
			_style = style;
			_defaultComparison = defaultComparison;
			Reset(criteria);
		}

		
		/// <summary>
		/// The checks run in a fixed order and the first one that applies sets _type and returns;
		/// criteria of any other type leaves _type at MatchNothing.
		/// </summary>
		public void Reset( object criteria )
		{
			_type = MatchType.MatchNothing;
			_comparison = _defaultComparison;

			if (criteria==null && (_style==MatchStyle.MatchEmptyCells || _style == MatchStyle.FormulaComparison) )
			{
				_type = MatchType.MatchEmpty;
				return;
			}

			// Outside the empty-cell styles, null criteria matches the number 0.
			if (criteria == null || criteria is double || criteria is decimal)
			{
				_type = MatchType.MatchNumber;
				_match = Convert.ToDouble( criteria!=null ? criteria : 0.0 );
				return;
			}
			
			if (criteria is string && _style == MatchStyle.Regular)
			{
				string pattern = (string)criteria;
				string matchString;

				// A one-character pattern is taken literally, so ">" alone is searched for as the
				// text ">".
				if (pattern.Length<2)
				{
					matchString = pattern;
				}
				else if (pattern[0] == '=')
				{
					matchString = pattern.Substring(1);
				}
				else if (pattern[0] == '>' && pattern[1] == '=')
				{
					_comparison = Comparison.MoreOrEquals;
					matchString = pattern.Substring(2);
				}
				else if (pattern[0] == '<' && pattern[1] == '=')
				{
					_comparison = Comparison.LessOrEquals;
					matchString = pattern.Substring(2);
				}
				else if (pattern[0] == '<' && pattern[1] == '>')
				{
					_comparison = Comparison.NotEquals;
					matchString = pattern.Substring(2);
				}
				else if (pattern[0] == '>')
				{
					_comparison = Comparison.More;
					matchString = pattern.Substring(1);
				}
				else if (pattern[0] == '<')
				{
					_comparison = Comparison.Less;
					matchString = pattern.Substring(1);
				}
				else
				{
					matchString = pattern;
				}
                

				// After the operator is stripped, the text is tried as an error name, a number, a
				// date and a boolean in that order, with plain text as the fallback; "<=10" gives
				// LessOrEquals against 10.0.
				CVErr errCode = Helpers.CVErrFromString( matchString );
				if (errCode != CVErr.None)
				{
					_type = MatchType.MatchCVError;
					_match = Helpers.CVErrorToInt32( errCode );
					return;
				}

				double numMatch;
				if (double.TryParse( matchString, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out numMatch))
				{
					_type = MatchType.MatchNumber;
					_match = numMatch;
					return;
				}

				DateTime dateMatch;
				// Dates become OLE Automation numbers so they compare with numeric cells.
				if (DateTime.TryParse( matchString, System.Globalization.CultureInfo.CurrentCulture, DateTimeStyles.None, out dateMatch))
				{
					_type = MatchType.MatchNumber;
					_match = dateMatch.ToOADate();
					return;
				}
                
				bool boolMatch;
				if (bool.TryParse( matchString, out boolMatch ))
				{
					_type = MatchType.MatchBoolean;
					_match = boolMatch;
					return;
				}
				
				_type = MatchType.MatchString;
				var match = System.Text.RegularExpressions.Regex.Match( matchString, "[^~]?[*?]" );
				if (match.Success)
				{
					// Wildcards only take effect for equality tests. For an ordered comparison,
					// the text is cut at the first wildcard and compared as a prefix.
					if (_comparison== Comparison.Equals || _comparison== Comparison.NotEquals)
					{
						_type = MatchType.MatchRegex;
						matchString= WildcardToRegex( matchString );
					}
					else
					{
						// The match ends with the wildcard character, so this cuts just before it;
						// ">ab*" matches "b*" at index 1, giving Substring(0, 2) = "ab".
						matchString = matchString.Substring(0, match.Index + match.Length - 1);
					}
				}
				_match = matchString;
				return;
			}

			// In non-Regular styles, string criteria is compared as literal text, with no
			// operators or wildcards.
			if (criteria is string)
			{
				// From here on, know that _style != MatchStyle.Regular
				_type = MatchType.MatchString;
				_match = (string)criteria;
				return;
			}

			if (criteria is DateTime)
			{
				_type = MatchType.MatchNumber;
				_match = ((DateTime)criteria).ToOADate();
				return;
			}

			if (criteria is bool)
			{
				_type = MatchType.MatchBoolean;
				_match = criteria;
				return;
			}

			// An Int32 that is not an error code, or a non-error value here, leaves _type at
			// MatchNothing.
			if ( criteria is Int32 || _style != MatchStyle.FormulaComparison )
			{
				if (Helpers.CVError( criteria ) != CVErr.None)
				{
					_type = MatchType.MatchCVError;
					_match = criteria;
					return;
				}
			}
			
		}


		/// <summary>
		/// Each case turns the value into a negative, zero or positive order against _match for
		/// MatchByOrder; value types a case cannot compare fall through to false.
		/// </summary>
		public bool IsMatch( object value )
		{
			if (!this.IsValid)
			{
				return false;
			}

			switch (_type)
			{
				case MatchType.MatchEmpty:
				{
					if (value == null)
					{
						// An empty value counts as equal to empty criteria.
						return MatchByOrder( 0 );
					}

					// In FormulaComparison, empty criteria acts as 0, and text ranks above it.
					if (_style == MatchStyle.FormulaComparison)
					{
						if (value is bool)
						{
							return MatchByOrder( Convert.ToInt32((bool)value).CompareTo(0) );
						}
						else if (value is double || value is decimal)
						{
							return MatchByOrder( Convert.ToDouble( value ).CompareTo( 0.0 ));
						}
						else if (value is System.DateTime)
						{
							return MatchByOrder( ((System.DateTime)value).ToOADate().CompareTo(0.0) );
						}
						else if (value is string)
						{
							return MatchByOrder(1);
						}
					}
					break;
				}

				case MatchType.MatchNumber:
				{
					double dValue = 0.0;

					// Booleans count as numbers (true is 1) only in
					// BoolensAsNumbersAndStringsAsZero.
					if (value is double || value is decimal || (value is bool && _style == MatchStyle.BoolensAsNumbersAndStringsAsZero) )
					{
						dValue = Convert.ToDouble( value );
					}
					else if (value is System.DateTime)
					{
						dValue = ((System.DateTime)value).ToOADate();
					}
					else if ((value is string && _style == MatchStyle.BoolensAsNumbersAndStringsAsZero) ||
						     (value == null && _style == MatchStyle.FormulaComparison))
					{
						dValue = 0.0;
					}
					else
					{
						// In FormulaComparison, text and booleans rank above every number: "abc"
						// against ">5" gives order 1 and matches, against "<5" it does not.
						if ((value is bool || value is string) && _style == MatchStyle.FormulaComparison)
						{
							return MatchByOrder( 1 );
						}
						return false;
					}

					return MatchByOrder( dValue.CompareTo( (double)_match ) );
				}

				case MatchType.MatchBoolean:
				{
					if (value is bool)
					{
						return MatchByOrder( Convert.ToInt32((bool)value).CompareTo( Convert.ToInt32((bool)_match) ) );
					}
					else if (_style == MatchStyle.FormulaComparison)
					{
						if (value == null)
						{
							return MatchByOrder( Convert.ToInt32(false).CompareTo( Convert.ToInt32((bool)_match) ) );
						}
						else
						{
							// Any other non-empty value ranks below boolean criteria in
							// FormulaComparison.
							return MatchByOrder( -1 );
						}
					}
					break;
				}

				case MatchType.MatchString:
				{
					// In FormulaComparison, empty cells, numbers and dates rank below text
					// criteria and booleans rank above it.
					if (_style == MatchStyle.FormulaComparison)
					{
						if (value == null || value is double || value is decimal || value is System.DateTime)
						{
							return MatchByOrder( -1 );
						}
						else if (value is bool)
						{
							return MatchByOrder( 1 );
						}
					}

					if (value == null)
					{
						value = String.Empty;
					}
					if (value is string)
					{
						// The comparison is ordinal and ignores case, so "ABC" equals "abc".
						return MatchByOrder( String.Compare( (string)value, (string)_match, CultureInfo.CurrentCulture, CompareOptions.OrdinalIgnoreCase ) );
					}
					break;
				}
				
				case MatchType.MatchRegex:
				{
					if (value == null)
					{
						value = String.Empty;
					}
					if (value is string)
					{
						var m = Regex.Match( (string)value, (string)_match, RegexOptions.IgnoreCase );
						// Only Equals and NotEquals produce MatchRegex, so NotEquals simply
						// inverts the regex result.
						return _comparison == Comparison.Equals ? m.Success : !m.Success;
					}
					break;
				}

				case MatchType.MatchCVError:
				{
					// Error values arrive as Int32 codes and are compared with the stored code.
					if (value is Int32)
					{
						return MatchByOrder( ((Int32)value).CompareTo( (int)_match ) );
					}
					break;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns true when the sign of order satisfies _comparison; MoreOrEquals with order 0 is
		/// true and NotEquals with order 0 is false.
		/// </summary>
		private bool MatchByOrder( int order )
		{
			if (_comparison == Comparison.Equals && order == 0)
			{
				return true;
			}

			if (_comparison == Comparison.Less && order < 0)
			{
				return true;
			}

			if (_comparison == Comparison.LessOrEquals && order <= 0)
			{
				return true;
			}

			if (_comparison == Comparison.More && order > 0)
			{
				return true;
			}

			if (_comparison == Comparison.MoreOrEquals && order >= 0)
			{
				return true;
			}

			if (_comparison == Comparison.NotEquals && order != 0)
			{
				return true;
			}

			return false;
		}


		//===================================================================================================
		public static string WildcardToRegex( string pattern)
		{
			// Regex.Escape turns * into \* and ? into \?, but it leaves ~ alone. So "~*" becomes
			// "~.*" after the first replace and is then turned back into a literal \*. For
			// example, "a~*b?" becomes "^a\*b.$", so the order of these replaces matters.
			return "^" + Regex.Escape( pattern ).
				Replace( "\\*", ".*" )
				.Replace( "~.*", "\\*" )
				.Replace( "\\?", "." )
				.Replace( "~.", "\\?" ) + "$";
		}

	}
}
