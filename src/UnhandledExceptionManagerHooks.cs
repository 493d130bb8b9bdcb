/*
 * Implements the hook interface with an AddHandlerHook that ignores its handler.
 */
using System;
using Base;

namespace Zalsabex.Exceptions
{
	public class UnhandledExceptionManagerHooks : IUnhandledExceptionManagerHooks
	{
		public void AddHandlerHook(Action<Exception> handler)
		{
		}
	}
}
