using System;

namespace LORRIVEX.Comms.Locker
{
    /// <summary>
    /// Provides temporary swapping of one command timeout for another. When this object is disposed 
    /// the command timeout will be restored.  This is done by wrapping instances of this object in 'using' 
    /// statements.
    /// </summary>
	public class TemporaryCommandTimeout : IDisposable
    {
		private ICommandTimeout _timeoutObject;
		private uint _originalValue;

        public TemporaryCommandTimeout(ICommandTimeout timeoutObject, uint newValue)
        {
            _timeoutObject = timeoutObject;
            _originalValue = _timeoutObject.CommandTimeout;
            _timeoutObject.CommandTimeout = newValue;
        }

        public void Dispose()
        {
            _timeoutObject.CommandTimeout = _originalValue;
        }
    }
}
