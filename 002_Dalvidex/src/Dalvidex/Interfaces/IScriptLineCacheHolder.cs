/*
 * Declares lookup of the cached lines of a script, returned as a string array.
 */
using System;
namespace Dalvidex.Interfaces
{
	public interface IScriptLineCacheHolder
	{
		string[] GetLineCache(String ScriptName);
	}
}
