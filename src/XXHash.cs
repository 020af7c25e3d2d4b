/// <summary>
/// xxHash32 over the little-endian bytes of the ints given, with a seed: fast, well distributed
/// and the same everywhere, so a seed rebuilds the same board.
/// </summary>
public class XXHash : HashFunction
{
	const uint PRIME32_1 = 2654435761U;
	const uint PRIME32_2 = 2246822519U;
	const uint PRIME32_3 = 3266489917U;
	const uint PRIME32_4 = 668265263U;
	const uint PRIME32_5 = 374761393U;

	readonly uint seed;

	public XXHash(int seed)
	{
		// The int's bits are kept unchanged, e.g. -1 becomes 0xFFFFFFFF.
		this.seed = (uint)seed;
	}

	public override uint GetHash(params int[] data)
	{
		int index = 0;
		int len = data.Length;
		uint h32;

		// Inputs of four or more ints go through four accumulators, each taking every fourth int;
		// shorter inputs start from the seed plus PRIME32_5.
		if (len >= 4)
		{
			uint v1 = seed + PRIME32_1 + PRIME32_2;
			uint v2 = seed + PRIME32_2;
			uint v3 = seed;
			uint v4 = seed - PRIME32_1;
			// The loop runs while a full group of four remains; e.g. with 6 ints, one group runs,
			// index ends at 4, and the loop below mixes the last 2.
			int limit = len - 4;
			do
			{
				v1 = Round(v1, (uint)data[index]);
				v2 = Round(v2, (uint)data[index + 1]);
				v3 = Round(v3, (uint)data[index + 2]);
				v4 = Round(v4, (uint)data[index + 3]);
				index += 4;
			} while (index <= limit);
			h32 = RotateLeft(v1, 1) + RotateLeft(v2, 7) + RotateLeft(v3, 12) + RotateLeft(v4, 18);
		}
		else
		{
			h32 = seed + PRIME32_5;
		}

		// Length is counted in bytes, four per int.
		h32 += (uint)len * 4;

		while (index < len)
		{
			h32 += (uint)data[index] * PRIME32_3;
			h32 = RotateLeft(h32, 17) * PRIME32_4;
			index++;
		}

		// These final shifts and multiplies spread every input bit across the whole result.
		h32 ^= h32 >> 15;
		h32 *= PRIME32_2;
		h32 ^= h32 >> 13;
		h32 *= PRIME32_3;
		h32 ^= h32 >> 16;
		return h32;
	}

	static uint Round(uint acc, uint lane)
	{
		acc += lane * PRIME32_2;
		return RotateLeft(acc, 13) * PRIME32_1;
	}

	static uint RotateLeft(uint value, int count)
	{
		return (value << count) | (value >> (32 - count));
	}
}
