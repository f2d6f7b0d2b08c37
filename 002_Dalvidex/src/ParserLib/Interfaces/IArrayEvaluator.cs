
/*
 * Declares a single array element that can be read and assigned.
 */
namespace ParserLib.Interfaces
{
	public interface IArrayEvaluator
	{
		object Value { get; }

		void AssignValue(object Value);
	}
}
