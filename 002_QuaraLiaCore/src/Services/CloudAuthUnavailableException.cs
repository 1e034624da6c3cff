using System;

namespace QuaraLia.Core.Services
{
	/// <summary>Raised when no usable cloud session is available.</summary>
	public sealed class CloudAuthUnavailableException : Exception
	{
		/// <summary>True when the user has to sign in again.</summary>
		public bool NeedsRelogin { get; }

		/// <summary>
		/// needsRelogin picks both the message and the flag, so the two always agree.
		/// </summary>
		public CloudAuthUnavailableException(bool needsRelogin)
			: base(needsRelogin ? "Cloud session expired — sign in again." : "Cloud session unavailable.")
		{
			NeedsRelogin = needsRelogin;
		}
	}
}
