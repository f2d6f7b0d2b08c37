/*
 * Declares a named variable, which may be an array, that can be read and assigned, and that
 * exposes its dimensions, contents and index evaluators.
 */
namespace ParserLib
{
	public interface IVariable : IAssignable, IReadable
	{
		string Name { get; }

		bool IsArray { get; }

		int[] Dimensions { get; }

		Interfaces.IArrayEvaluator GetEvaluator(int[] IndexList);

		object[] Contents { get; }
	}
}
