/*
 * Shows one bear taken from the board's pooled elements as a child of this object, dressed in the
 * chosen skin. Setting Skin while a bear is shown hides that bear and spawns a fresh one with the
 * new skin. Appear needs Skin to be set first, and Hide needs a bear to be shown.
 */
using System;
using UnityEngine;

internal class BearPoolSpawner : MonoBehaviour
{
  private AlphaBear spawnedBear;
  private SkinAlphaBear cachedSkin;

  public SkinAlphaBear Skin
  {
    get
    {
      return this.cachedSkin;
    }
    set
    {
      this.cachedSkin = value;
      // Nothing is respawned when no bear is shown or the new skin is null.
      if (!((UnityEngine.Object) this.spawnedBear != (UnityEngine.Object) null) || !((UnityEngine.Object) this.cachedSkin != (UnityEngine.Object) null))
        return;
      this.Hide();
      this.Appear();
    }
  }

  public bool IsVisible
  {
    get
    {
      return (UnityEngine.Object) this.spawnedBear != (UnityEngine.Object) null;
    }
  }

  public void SetSkinFromName(string skinName)
  {
    // A null or empty name falls back to the skin named Fore.
    if (string.IsNullOrEmpty(skinName))
      skinName = "Fore";
    this.Skin = BearDefinition.GetSkinFromSkinName(skinName);
  }

  public void Appear()
  {
    // The pooled bear is parented here and then reset to zero position and unit scale, so it sits
    // exactly on the spawner.
    this.spawnedBear = SingletonBehaviour<AlphaGame>.Instance.boardElements.AppearAlphaBear(0, -10000, 2, 2, this.transform, false);
    ((Component) this.spawnedBear).transform.localPosition = Vector3.zero;
    ((Component) this.spawnedBear).transform.localScale = Vector3.one;
    this.Skin.Apply(this.spawnedBear);
    ((UnityEngine.Object) ((Component) this.spawnedBear).gameObject).name = ((UnityEngine.Object) this.gameObject).name + " " + ((UnityEngine.Object) this.Skin).name;
    this.AnimMediator = ((Component) this.spawnedBear).GetComponent<BearAnimationMediator>();
  }

  public void Hide()
  {
    SingletonBehaviour<AlphaGame>.Instance.boardElements.ForceDisappear(((Component) this.spawnedBear).gameObject);
    this.spawnedBear = (AlphaBear) null;
  }

  public BearAnimationMediator AnimMediator { get; private set; }

  private void OnApplicationQuit()
  {
    // On quit the reference is only dropped, not handed back to the pool.
    this.spawnedBear = (AlphaBear) null;
  }

  private void OnDisable()
  {
  }
}
