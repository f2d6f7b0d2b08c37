/*
 * Declares type info for a function or property member, giving its name, kind, parameter list and
 * the parameter counts it accepts.
 */
using System;

namespace ParserLib
{
	public interface IRuntimeTypeInfo
	{
		string Name { get; }

		RuntimeTypeInfoType Type { get; }

		CRuntimeParameterList Parameters { get; }

		bool SupportsParamCount(int ParamCount);

		int ParamCount { get; }
	}
}
