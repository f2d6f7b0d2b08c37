/*
 * Declares assigning a value as a whole or at a position given by an index list.
 */
namespace ParserLib
{
	public interface IAssignable
	{
		void AssignValue(object Value);

		void AssignValue(object Value, int[] IndexList);
	}
}
