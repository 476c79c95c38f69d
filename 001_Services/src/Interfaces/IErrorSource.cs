/*
 * Pushes batches of found fixes to observers.
 */
using System;
using System.Collections.Generic;

namespace Services.Interfaces
{
	public interface IErrorSource : IObservable<IEnumerable<IFix>>
	{
	}
}
