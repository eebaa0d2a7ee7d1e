/*
 * Exposes one event, ActivationRequired, carrying plain EventArgs.
 */
using System;

namespace Bradenix.Util
{
	public interface IInstanceGuard
	{
		event EventHandler ActivationRequired;
	}
}
