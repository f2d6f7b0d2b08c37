/*
 * Names the two purposes of a named item lookup, assignment or evaluation.
 */
namespace ParserLib
{
	public enum ItemPurpose
	{
		ITEM_PURPOSE_ASSIGN,
		ITEM_PURPOSE_EVAL
	}
}
