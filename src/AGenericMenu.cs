using System.Collections;
using UnityEngine;

public class AGenericMenu : MonoBehaviour, IMenuController
{
	private ScreenStacker stacker;
    private State          currentState;
    public CancellationToken WhileShowing = new CancellationToken();
	
	[SerializeField]
	private bool canCancelBackToThis = true;
	
	[SerializeField]
	private ScreenStack.Type screenType = ScreenStack.Type.ChildMenu;
	
	/// <summary>
	/// Occurs whenever this menu has completely appeared
	/// </summary>
	public event System.Action Appeared;
	
	/// <summary>
	/// Occurs before the Cancelled or Contined callback is triggered
	/// </summary>
	public event System.Action Completing;
	
	/// <summary>
	/// Occurs when this menu is going to be hidden. Use this to cancel any incoporated routines that might depend on a visible owner
	/// </summary>
	public event System.Action Hiding;
	
    public IEnumerator Execute()
    {
		this.gameObject.SetActive(true);
		this.Stacker.OnShow(this.gameObject);
		
		// Idle is set before Appeared fires, so a listener that calls Continue or Cancel there
		// ends the wait after one frame.
		this.currentState = State.Idle;
		this.WhileShowing.EnsureCancelled();
		this.WhileShowing.Reset();
		
		if (this.Appeared != null)
			this.Appeared();
		
        while (this.currentState == State.Idle)
        {
            // Yielding before the check means a pending mode change cancels only after at least
            // one frame has passed.
            yield return null;
			
			if (SingletonBehaviour<AlphaGame>.Instance.IsModeChangeRequested)
				this.Cancel();
        }
		
		// Execute never hides the menu, so the caller must call Hide after this.
		if (this.Completing != null)
			this.Completing();
    }
	
    public bool IsCanceled()
    {
        return this.currentState == State.Cancelled;
    }

    public void Continue()
    {
        this.currentState = State.Continued;
    }

    public void Cancel()
    {
        this.currentState = State.Cancelled;
    }
	
	public void Hide()
	{
		this.WhileShowing.EnsureCancelled();
		
		if (this.Hiding != null)
			this.Hiding();

		this.Stacker.OnHide();
		this.gameObject.SetActive(false);
	}
	
	//
	// IMenuController implementation
	//
	
	public bool CanCancelBackToThis
	{
		get { return this.canCancelBackToThis; }
	}
	
	public bool IsVisible
	{
		get { return this.gameObject.activeInHierarchy; }
	}
	
	public void EnsureHidden()
	{
		this.EnsureIsRunning(false, null);
	}
	
	public void EnsureIsRunning(bool isRunning, MonoBehaviour opener)
	{
		if (isRunning)
		{
			// Start if not already running
			if (!this.gameObject.activeSelf)
				opener.StartCoroutine(this.Execute());
		}
		else
		{
			// Stop if running
			if (this.gameObject.activeSelf)
				this.Hide();
		}
	}
	
	private ScreenStacker Stacker
	{
		get
		{
			// Created on first use, so OnDestroy builds one even for a menu that was never shown.
			if (this.stacker == null)
				this.stacker = new ScreenStacker(this.screenType);
			
			return this.stacker;
		}
	}
	
	void OnDestroy()
	{
		this.Stacker.EnsureHidden();
	}
	
    private enum State
    {
        Idle = 0,
        Cancelled,
        Continued
    }
}
