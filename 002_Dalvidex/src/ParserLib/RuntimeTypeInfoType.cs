/*
 * Member kinds start at 1, so RTTI_FUNCTION is 1 and RTTI_PROPERTY is 2.
 */
namespace ParserLib
{
	public enum RuntimeTypeInfoType
	{
		RTTI_FUNCTION = 1,
		RTTI_PROPERTY
	}
}
