/*
 * Declares a script-visible object with a name, default method and scope, invoked by member name
 * and InvokeType, with per-member type info and property managers.
 */
namespace ParserLib
{
	public interface IRuntimeObject
	{
		string Name { get; }

		string DefaultMethod { get; }

		IRuntimeScope Scope { get; }

		object Invoke(string FunctionName, InvokeType FunctionType, object[] FunctionParams);

		IRuntimeTypeInfo GetTypeInfo(string ElementName);

		object GetPropertyManager(string PropertyName, object[] PropertyParams);
	}
}
