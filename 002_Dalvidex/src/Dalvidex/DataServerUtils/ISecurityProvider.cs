/*
 * Declares how byte arrays are encrypted and decrypted for a given service tag and client number.
 */
using System;

namespace Dalvidex.DataServerUtils
{
	public interface ISecurityProvider
	{
		byte[] EncryptData(byte[] Data, String ServiceTag, uint Client);

		byte[] DecryptData(byte[] Data, String ServiceTag, uint Client);
	}
}
