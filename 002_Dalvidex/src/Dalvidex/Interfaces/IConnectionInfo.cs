
/*
 * Declares the read-only facts about a database connection that callers query, such as whether TOP
 * or LIMIT are allowed, escape characters, parsed sentences, autonumeric keys, the default date
 * mask and the DBMS tag.
 */
namespace Dalvidex.Interfaces
{
	public interface IConnectionInfo
	{
		bool TopAllowed { get; }
		string DefaultDatemask { get; }
		bool HasEscapeChars { get; }
		bool AcceptsParsedSentences { get; }
		bool RetrievesAutonumericKeys { get; }
		bool LimitAllowed { get; }
		string DbmsTag { get; }
	}
}
