using UnityEngine;
using System;

/// <summary>
/// Subclasses supply GetHash. The helpers below map its uint output to [0,1] floats or to ranges,
/// so equal inputs give equal results.
/// </summary>
public abstract class HashFunction {
	public abstract uint GetHash(params int [] data);

	public virtual uint GetHash(int data) { return this.GetHash(new int[]{data}); }
	public virtual uint GetHash(int x, int y) { return this.GetHash(new int[]{x,y}); }
	public virtual uint GetHash(int x, int y, int z) { return this.GetHash(new int[]{x,y,z}); }

	// Value between [0,1].
	public float Value(params int [] data) { return (float)this.GetHash(data) / uint.MaxValue; }
	
	/// <summary>
	/// Dividing by uint.MaxValue gives 0 for hash 0 and 1 for hash uint.MaxValue.
	/// </summary>
	public float Value(int data) { return (float)this.GetHash(data) / uint.MaxValue; }
	
	public float Value(int x, int y) { return (float)this.GetHash(x,y) / uint.MaxValue; }
	
	public float Value(int x, int y, int z) { return (float)this.GetHash(x,y,z) / uint.MaxValue; }

	// Random value in range [min-max) : pass varying 'data' params to produce sample space of integers: 1,2,3,4,...
	// If you need a deterministic pseudorandom sequence, use this.  Switch case on a counter starting at 0, pass the counter as data parameter
	// Used to be inclusive, min max exclusive is more standard & used for other randfuncs
	public int Range(int min, int max, params int [] data) { return min + (int)(this.GetHash(data) % (max-min)); }
	
	/// <summary>
	/// max must be greater than min, because equal values divide by zero. For example, min 3, max 7
	/// and hash 10 give 3 + 10 % 4 = 5.
	/// </summary>
	public int Range(int min, int max, int data) { return min + (int)(this.GetHash(data) % (max-min)); }
	
	public int Range(int min, int max, int x, int y) { return min + (int)(this.GetHash(x,y) % (max-min)); }
	
	public int Range(int min, int max, int x, int y, int z) { return min + (int)(this.GetHash(x,y,z) % (max-min)); }
	
	// Min-max exclusive, q.
	public float Range(float min, float max, params int [] data) { return min + (float)this.GetHash(data) * (max-min) / uint.MaxValue ; }
	
	/// <summary>
	/// Scales the hash linearly. For example, min 2, max 4 and a hash of half uint.MaxValue give
	/// about 3.
	/// </summary>
	public float Range(float min, float max, int data) { return min + (float)this.GetHash(data) * (max-min) / uint.MaxValue; }
	
	public float Range(float min, float max, int x, int y) { return min + (float)this.GetHash(x,y) * (max-min) / uint.MaxValue; }
	
	public float Range(float min, float max, int x, int y, int z) { return min + (float)this.GetHash(x,y,z) * (max-min) / uint.MaxValue; }
}
