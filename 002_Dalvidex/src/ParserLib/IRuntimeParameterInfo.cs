/*
 * Declares a parameter description made up of a name, a RuntimeParameterType and whether the
 * parameter is optional.
 */
using System;

namespace ParserLib
{
	public interface IRuntimeParameterInfo
	{
		string Name { get; }

		RuntimeParameterType Type { get; }

		bool Optional { get; }
	}
}
