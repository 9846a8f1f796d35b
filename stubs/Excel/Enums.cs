// Stand-in for Excel's interop types (Microsoft.Office.Interop.Excel): the enumerations the add-in
// uses, with Excel's own numeric values.
namespace Microsoft.Office.Interop.Excel
{
	public enum XlReferenceStyle
	{
		xlA1 = 1,
		xlR1C1 = -4150
	}

	public enum XlColorIndex
	{
		xlColorIndexAutomatic = -4105,
		xlColorIndexNone = -4142
	}

	public enum XlCalculation
	{
		xlCalculationAutomatic = -4105,
		xlCalculationManual = -4135,
		xlCalculationSemiautomatic = 2
	}

	public enum XlSheetVisibility
	{
		xlSheetVisible = -1,
		xlSheetHidden = 0,
		xlSheetVeryHidden = 2
	}

	/// <summary>
	/// Excel's enumeration has more condition types; this stub keeps only these two.
	/// </summary>
	public enum XlFormatConditionType
	{
		xlCellValue = 1,
		xlExpression = 2
	}

	public enum XlFormatConditionOperator
	{
		xlBetween = 1,
		xlNotBetween = 2,
		xlEqual = 3,
		xlNotEqual = 4,
		xlGreater = 5,
		xlLess = 6,
		xlGreaterEqual = 7,
		xlLessEqual = 8
	}

	public enum XlListObjectSourceType
	{
		xlSrcRange = 1
	}

	public enum XlYesNoGuess
	{
		xlGuess = 0,
		xlYes = 1,
		xlNo = 2
	}
}
