/*
 * Declares an internal alarm contract that exposes only an integer Dirty value.
 */
namespace Dalvidex.Interfaces
{
	internal interface IStorableAlarm
	{
		int Dirty { get; }
	}
}
