/*
 * Declares validation of user credentials passed as an object array, returning whether they pass.
 */
namespace Dalvidex.Interfaces
{
	public interface IUserCredentialValidator
	{
		bool ValidateUserCredentials(object[] UserData);
	}
}
