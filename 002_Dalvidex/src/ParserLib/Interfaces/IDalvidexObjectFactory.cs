/*
 * Declares how runtime objects are created: by class id with a runtime, from an array of
 * constructor parameters, or as reserved objects looked up by name.
 */
using System;

namespace ParserLib.Interfaces
{
	public interface IDalvidexObjectFactory
	{
		IRuntimeObject CreateObject(String classid, IScriptRuntime runtime);

		IRuntimeObject CreateObjectEx(object[] ConstructorParams);

		IRuntimeObject GetReservedFactoryObject(string ObjectName);
	}
}
