namespace Bellanor
{
	// Seeded pseudo-random numbers (Park-Miller minimal standard generator), so that a sequence drawn
	// from a server seed is the same wherever it is drawn.
	public class PRNG
	{
		private const long Modulus = 2147483647;
		private const long Multiplier = 16807;

		private long _seed;

		public PRNG(long seed)
		{
			_seed = seed % Modulus;
			if (_seed < 0)
				_seed += Modulus;
			if (_seed == 0)
				_seed = 1;
		}

		private long Next()
		{
			_seed = (_seed * Multiplier) % Modulus;
			return _seed;
		}

		// In [0, 1).
		public float nextFloat()
		{
			return (float)((Next() - 1) / (double)(Modulus - 1));
		}

		// A whole number from min to max, both included.
		public long nextRange(long min, long max)
		{
			if (max <= min)
				return min;
			double value = (Next() - 1) / (double)(Modulus - 1);
			long result = min + (long)(value * (max - min + 1));
			return result > max ? max : result;
		}
	}
}
