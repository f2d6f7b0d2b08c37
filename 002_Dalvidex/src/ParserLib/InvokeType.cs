/*
 * Names the three ways a member is invoked: as a method, as a property set or as a property get.
 */
namespace ParserLib
{
	public enum InvokeType
	{
		INVOKE_TYPE_METHOD,
		INVOKE_TYPE_PROPERTY_SET,
		INVOKE_TYPE_PROPERTY_GET
	}
}
