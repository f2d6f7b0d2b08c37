/*
 * Declares an array of runtime objects with a count of dimensions and item lookup by an object
 * index list.
 */
namespace ParserLib
{
	public interface IRuntimeArray
	{
		int Dimensions { get; }
		IRuntimeObject GetItem(object[] IndexList);
	}
}
