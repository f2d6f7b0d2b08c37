/*
 * Parameter types count up from 1, so ARRAY is 7 and the explicit OBJECT value of 8 continues that
 * run, while VARIANT stands apart at 255.
 */
namespace ParserLib
{
	public enum RuntimeParameterType
	{
		RTTI_PARAM_STRING = 1,
		RTTI_PARAM_INT,
		RTTI_PARAM_LONG,
		RTTI_PARAM_DATE,
		RTTI_PARAM_FLOAT,
		RTTI_PARAM_BOOLEAN,
		RTTI_PARAM_ARRAY,
		RTTI_PARAM_OBJECT = 8,
		RTTI_PARAM_VARIANT = 255
	}
}
