/*
 * Declares reading a value as a whole or at a position given by an index list.
 */
namespace ParserLib
{
	public interface IReadable
	{
		object Value { get; }

		object GetValue(int[] IndexList);
	}
}
