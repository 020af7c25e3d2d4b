/*
 * Wraps this object's Animator. It exposes an enabled flag stored as the inverted "is-disabled"
 * bool and a click trigger. The Animator is fetched lazily and cached.
 */
using UnityEngine;

[RequireComponent(typeof(Animator))]
class MenuModeButtonAnimMediator : MonoBehaviour
{
    Animator anim;

    public bool IsEnabled
    {
        get { return !this.Anim.GetBool("is-disabled"); }
        set { this.Anim.SetBool("is-disabled", !value); }
    }

    public void Click()
    {
        this.Anim.SetTrigger("on-click");
    }
    
    Animator Anim
    {
        get
        {
            if(this.anim == null)
            {
                this.anim = this.GetComponent<Animator>();
            }
            
            return this.anim;
        }
    }
}
