/*
 * Exposes a public EnableiCloud method whose body is empty, so calling it has no effect.
 */
using UnityEngine;

class iCloudView : MonoBehaviour
{
	public void EnableiCloud()
	{
	}
}
