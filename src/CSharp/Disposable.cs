using System;

namespace Bellanor
{
	// Base of the disposable game objects (Game, Machine, State, Logger...): Dispose runs Dispose(true) once,
	// then raises onDispose so that whoever holds on to the object (e.g. NetworkEventDispatcher) lets it go.
	public class Disposable : IDisposable
	{
		private bool _disposed;

		public event EventHandler onDispose;

		public void Dispose()
		{
			if (_disposed)
				return;
			_disposed = true;
			Dispose(true);
			var handler = onDispose;
			onDispose = null;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		protected virtual void Dispose(bool diposing)
		{
		}
	}
}
