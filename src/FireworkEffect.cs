/*
 * Fires randomly chosen particle systems at random points inside ±FireworkZone. The first fires in
 * Start, then one more every SecondsBetween until Count shots total.
 */
using UnityEngine;

public class FireworkEffect : MonoBehaviour
{
    public ParticleSystem[] ParticleEffects;
	public Vector2 FireworkZone;
	public int Count;
	public float SecondsBetween;
	
	private int _numberToFire;
	private float _lastFiredTime;
	
    private void Start()
    {
        // Start always fires once, so a Count of 0 still produces one burst.
        _numberToFire = Count;
        Fire();
    }

    private void Update()
    {
    	if(_numberToFire > 0 && Time.time - _lastFiredTime >= SecondsBetween)
    	{
    		Fire();
    	}
    }

    private void Fire()
    {
        ParticleSystem c = ParticleEffects[Random.Range(0, ParticleEffects.Length)];
		c.transform.position = new Vector2(Random.Range(-FireworkZone.x, FireworkZone.x), Random.Range(-FireworkZone.y, FireworkZone.y));
		c.Emit(c.maxParticles);
		_lastFiredTime = Time.time;
		_numberToFire--;
    }
}
