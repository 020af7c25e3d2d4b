/*
 * Shows a bear's name and score in one tint, and lets the name label swap between the name and a
 * description.
 */
using UnityEngine;
using UnityEngine.UI;

public class BearScoreBreakdownView : MonoBehaviour
{
  [SerializeField]
  private Text bearNameLabel;
  [SerializeField]
  private Text scoreLabel;
  private string bearName;
  private string desc;

  public void Set(string bearName, string desc, Color tint, int score)
  {
    this.bearNameLabel.text = bearName;
    // n0 adds group separators and drops decimals, e.g. 12345 shows as 12,345 in an English
    // culture.
    this.scoreLabel.text = score.ToString("n0");
    this.bearName = bearName;
    this.desc = desc;
    this.bearNameLabel.color = this.scoreLabel.color = tint;
  }

  public void ToggleDisplay()
  {
    // With no description, the label keeps showing the name.
    if (string.IsNullOrEmpty(this.desc))
      return;
    this.bearNameLabel.text = this.bearNameLabel.text == this.bearName ? this.desc : this.bearName;
  }
}
