/// For UI pages, this component goes on the Button and it automatically plays
/// an audio effect when you hit any button.

using UnityEngine;
using UnityEngine.UI;

public class ButtonSounds : MonoBehaviour {
    
    Button TheButton;
    AButton TheAButton;
    
    void Awake () {
        
        // Either or both button types may be present; each one found gets its own listener, so a
        // GameObject with both plays the sound twice.
        TheButton = GetComponent<Button>();
        if (TheButton != null) {
            TheButton.onClick.AddListener(() => 
            { 
                SingletonBehaviour<SoundManager>.Instance.TapOnAButton.Play();
            });
        }
        
        TheAButton = GetComponent<AButton>();
        if (TheAButton != null) {
            TheAButton.onClick.AddListener(() => 
            { 
                SingletonBehaviour<SoundManager>.Instance.TapOnAButton.Play();
            });
        }
    }
}
