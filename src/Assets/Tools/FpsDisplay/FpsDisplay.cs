/*
 * Measures frame times over windows of 120 frames and publishes each window's average frame rate
 * and its slowest frame time.
 */
namespace Bellanor
{
	using UnityEngine;

	public class FpsDisplay : MonoBehaviour 
	{
		private const int FRAME_SAMPLE = 120;

		int _currentFrame;
		float _currentTime;
		float _currentWorseTime;
		float _worseTime;
		float _averagefps;
		float _lastTime;
		
		public float worseTime
		{
			get
			{
				return _worseTime;
			}
		}
		
		public float averagefps
		{
			get
			{
				return _averagefps;
			}
		}
		
		void Update ()
		{
			// A zero last time marks the first frame, which only records a start time.
			if(_lastTime == 0.0f)
			{
				_lastTime = Time.realtimeSinceStartup;
				return;
			}
			
			float delta = Time.realtimeSinceStartup - _lastTime;
			_lastTime = Time.realtimeSinceStartup;
			
			_currentFrame++;
			_currentTime += delta;
			
			if(_currentWorseTime < delta)
			{
				_currentWorseTime = delta;
			}
			
			if(_currentFrame == FRAME_SAMPLE)
			{
				_worseTime = _currentWorseTime;
				float averageTime = _currentTime / _currentFrame;
				// For example, 120 frames totalling 2.0 s give an average of about 0.0167 s, so
				// about 60 fps; both published values stay zero until the first window completes.
				_averagefps = 1/averageTime;
				_currentFrame = 0;
				_currentTime = 0.0f;
				_currentWorseTime = 0.0f;
			}
		}
	}
}
