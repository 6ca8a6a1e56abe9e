/*
 * Error codes for client commands; unknown comes first, so it holds zero, the enum default.
 */
using UnityEngine;
using JsonRPC;
using LitJson;

namespace ClientCommands
{
    public enum ErrorCode
	{
		unknown,
		notLoggedIn,
		alreadyLoggedIn,
		digPositionOutOfRange,
		unableToDig,
		nothingToDig,
		movePositionOutOfRange,
		accountExists,
		registrationFailed,
		loginFailed,
		wrongEmailOrPassword,
		movePositionIsBlocked,
		passwordIsNotSecure
	}
}
