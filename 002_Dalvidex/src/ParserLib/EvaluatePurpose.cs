/*
 * Names the two purposes of an evaluation, reading or writing.
 */
namespace ParserLib
{
	public enum EvaluatePurpose
	{
		EP_READ,
		EP_WRITE
	}
}
