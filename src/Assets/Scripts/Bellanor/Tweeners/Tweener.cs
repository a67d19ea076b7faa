/*
 * Holds a value that TweenTo eases from its current value to a target after an optional delay.
 * TweenerRunner calls Step each frame, which maps elapsed progress through the easing curve and
 * sets Current, passing the value to the subclass's Apply. Finish snaps to the target, unregisters
 * and then runs onComplete; Stop unregisters without either.
 */
using System;

namespace Bellanor
{
	/// <summary>
	/// A value moving from where it is to a target over a time, applied each frame (TweenerRunner drives it).
	/// </summary>
	public abstract class Tweener
	{
		double _from;
		double _to;
		double _duration;
		double _elapsed;
		double _delay;
		Func<double, double> _easing;
		Action _onComplete;
		double _current;

		protected Tweener(double initial)
		{
			_current = initial;
		}

		public bool IsTweening { get; private set; }

		public double Current
		{
			get { return _current; }
			set
			{
				_current = value;
				Apply(_current);
			}
		}

		public void TweenTo(double target, double duration, Func<double, double> easing = null, Action onComplete = null, double delay = 0)
		{
			_from = _current;
			_to = target;
			_duration = duration;
			_elapsed = 0;
			_delay = delay;
			_easing = easing != null ? easing : TweenerEasing.Linear;
			_onComplete = onComplete;
			IsTweening = true;
			TweenerRunner.Add(this);

			// With no duration and no delay, the tween completes within this call, onComplete
			// included.
			if (_duration <= 0 && _delay <= 0)
			{
				Finish();
			}
		}

		public void Stop()
		{
			IsTweening = false;
			_onComplete = null;
			TweenerRunner.Remove(this);
		}

		/// <summary>
		/// Advances by dt seconds; returns false once done.
		/// </summary>
		internal bool Step(double dt)
		{
			if (!IsTweening)
			{
				return false;
			}

			if (_delay > 0)
			{
				_delay -= dt;
				if (_delay > 0)
				{
					return true;
				}
				// The part of dt past the end of the delay counts toward elapsed: a delay of 0.1
				// with dt 0.25 carries 0.15.
				dt = -_delay;
				_delay = 0;
			}

			_elapsed += dt;
			if (_elapsed >= _duration)
			{
				Finish();
				// onComplete may have started a new TweenTo, which keeps this tweener registered.
				return IsTweening;
			}

			double p = _easing(_elapsed / _duration);
			Current = _from + (_to - _from) * p;
			return true;
		}

		void Finish()
		{
			// The callback is taken and the tweener unregistered before the callback runs, so the
			// callback can start a new tween without it being cancelled or run twice.
			Action done = _onComplete;
			_onComplete = null;
			IsTweening = false;
			TweenerRunner.Remove(this);
			Current = _to;
			if (done != null)
			{
				done();
			}
		}

		protected abstract void Apply(double value);
	}
}
