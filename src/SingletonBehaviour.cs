/*
 * Gives each derived component type a static Instance that is set on Awake; OnDestroy clears it
 * only if this object still holds it.
 */
using UnityEngine;

public class SingletonBehaviour<T> : MonoBehaviour where T : SingletonBehaviour<T>
{
    static T s_instance;
    
    protected virtual void Awake() => s_instance = (T)this;
    protected virtual void OnDestroy()
    {
        if (s_instance == this)
            s_instance = null;
    }
    
    public static T Instance => s_instance;
    public static bool HasInstance => s_instance != null;
}
