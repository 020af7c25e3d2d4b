/*
 * Shows a rock's character string in uppercase on a linked UI Text, resets its Animator on every
 * enable and plays a tutorial appearance when asked.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Animator))]
public class AlphaRock : MonoBehaviour
{
  public Text upCharacterText;
  public float maxPanicTime = 10;
  private string characters;

  public AlphaRock (): base ()
  {
  }

  public string Characters {
    get {
      return characters;
    }
    set {
      // Setting the same string again is skipped, so the Text is rewritten only when the
      // characters change.
      if(characters==value) return;
      characters = value;
      upCharacterText.text = characters.ToUpper();
    }
  }

  void OnEnable()
  {
    GetComponent<Animator>().SetTrigger("reset");
  }

  public void SetAppearTutorial()
  {
    GetComponent<Animator>().SetTrigger("appear_tutorial");
  }
}
