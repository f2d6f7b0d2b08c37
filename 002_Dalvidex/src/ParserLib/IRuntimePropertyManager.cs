/*
 * Combines variable, assignable and readable behaviour with a settable array of property
 * parameters.
 */
namespace ParserLib
{
	public interface IRuntimePropertyManager : IVariable, IAssignable, IReadable
	{
		object[] Parameters { get; set; }
	}
}
