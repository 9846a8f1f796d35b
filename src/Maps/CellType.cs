namespace MiteFen.Maps
{
	/// <summary>
	/// Kinds of cell block the formula map colours.
	/// </summary>
	public enum CellType
	{
		Empty,
		Number,
		Text,
		UniqueFormula,
		FormulaCopiedDown,
		FormulaCopiedAcross,
		FormulaCopiedDownAndAcross
	}
}
