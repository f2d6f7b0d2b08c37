/*
 * Declares converting an amount from a source currency code as of a given date.
 */
using System;

namespace Dalvidex.Interfaces
{
	public interface ICurrencyConversion
	{
		double ConvertAmount(double Amount, int SourceCurrency, DateTime ConvertDate);
	}
}
