/*
 * Raises ConnectionStatusChanged, exposes the nullable next retry time and unresolved-error state,
 * and takes outside results through HandleExternalConnectionResult.
 */
using System;
using Bradenix.DataTypes;

namespace Bradenix.Services
{
	public interface IConnectionService
	{
		event EventHandler<ConnectionChangeResult> ConnectionStatusChanged;

		AuthenticationProviderType AuthenticationProviderType { get; set; }
		DateTime? NextRetryUtc { get; }
		bool HasUnresolvedConnectionErrors { get; }
		void HandleExternalConnectionResult(ConnectionResultCode status);
	}
}
