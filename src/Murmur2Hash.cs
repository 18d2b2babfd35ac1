namespace PhotoCollector
{
	// Murmur2 hash algorithm (unsafe code, relies on unchecked arithmetic)

	internal static class Murmur2Hash
	{
		private const uint seed = 0x30F0FA9F;
		// 'm' and 'r' are mixing constants generated offline.
		// They're not really 'magic', they just happen to work well.
		private const uint m = 0x5bd1e995;
		private const int r = 24;

		// Computes Murmur2 hash for a byte array with the default seed
		internal static uint Hash(byte[] data)
		{
			return Hash(data, seed);
		}

		// Computes Murmur2 hash for a byte array with the specified seed
		private static unsafe uint Hash(byte[] data, uint seed)
		{
			// Initialize the hash to a 'random' value
			var length = data.Length;
			// An empty array returns 0 before pinning, since taking &data[0] would throw on it.
			if (length == 0)
				return 0;
			var h = seed ^ (uint) length;

			// Mix 4 bytes at a time into the hash - code assumes Little Endian
			var numBlocks = length >> 2;

			fixed (byte* firstByte = &data[0])
			{
				var blockPointer = (uint*) firstByte;

				// body
				while (numBlocks != 0)
				{
					var k = *blockPointer;
					k *= m;
					k ^= k >> r;
					k *= m;
					h *= m;
					h ^= k;
					--numBlocks;
					++blockPointer;
				}

				// Handle the last few bytes of the input array
				var pointer2 = (byte*) blockPointer; // because you need to work with individual bytes again

				switch (length & 3)
				{
					case 3:
						// Reads the first two tail bytes as one ushort and the third byte
						// separately, relying on little-endian order.
						h ^= *((ushort*) (blockPointer));
						h ^= (uint) (*(pointer2 + 2)) << 16;
						h *= m;
						break;
					case 2:
						h ^= *((ushort*) (blockPointer));
						h *= m;
						break;
					case 1:
						h ^= *pointer2;
						h *= m;
						break;
				}
			}
			// Do a few final mixes of the hash to ensure the last few bytes are well-incorporated.
			h ^= h >> 13;
			h *= m;
			h ^= h >> 15;

			return h;
		}
	}
}
