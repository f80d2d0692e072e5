/*
 * Lets an implementer raise a parameterless RemoveRequested event for its subscribers.
 */
using System;

namespace EasyScreenRecorder
{
	public interface IRemoveRequester
	{
		event Action RemoveRequested;
	}
}
