/*
 * Builds a bear picture out of separate UI images by copying sprites from a SkinAlphaBear onto
 * each part and sizing each part from its sprite's pixel size. SkinWith derives one scale factor
 * from this component's width and the narrower left body tile, then passes it to SetSize for each
 * sized part. A right-hand part with no sprite of its own reuses the left sprite, flipped
 * horizontally. The last applied skin is remembered, so applying the same skin again does nothing.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

internal class BearImageSkeleton : MonoBehaviour
{
  [SerializeField]
  private Image tl;
  [SerializeField]
  private Image tr;
  [SerializeField]
  private Image bl;
  [SerializeField]
  private Image br;
  [SerializeField]
  private Image eyeL;
  [SerializeField]
  private Image eyeR;
  [SerializeField]
  private Image earL;
  [SerializeField]
  private Image earR;
  [SerializeField]
  private Image nose;
  [SerializeField]
  private Image hat;
  [SerializeField]
  private Image accessory;
  private SkinAlphaBear lastSkin;

  public void SkinWith(SkinAlphaBear newSkin)
  {
    // lastSkin is only assigned at the end, so a call that stops partway is not treated as
    // applied.
    if ((Object) newSkin == (Object) this.lastSkin)
      return;
    float minTileWidth = Mathf.Min(newSkin.bearTileTL.rect.width, newSkin.bearTileBL.rect.width);
    Vector2 size = ((Component) this).GetComponent<RectTransform>().rect.size;
    // Two tiles side by side fill the width, so the narrower left tile is scaled to half of it.
    // Example: a 200-wide rect with tiles 64 and 80 wide gives 0.5 * 200 / 64 = 1.5625.
    float scale = 0.5f * size.x / minTileWidth;
    ((Component) this.earL).gameObject.SetActive((Object) newSkin.earLeft != (Object) null);
    this.earL.sprite = newSkin.earLeft;
    this.SetInPlaceMirrorSprite(newSkin.earRight, newSkin.earLeft, this.earR);
    this.SetSize(scale, this.earL);
    this.SetSize(scale, this.earR);
    this.hat.sprite = newSkin.hat;
    ((Component) this.hat).gameObject.SetActive((Object) this.hat.sprite != (Object) null);
    this.SetSize(scale, this.hat);
    this.accessory.sprite = newSkin.accessory;
    ((Component) this.accessory).gameObject.SetActive((Object) this.accessory.sprite != (Object) null);
    this.SetSize(scale, this.accessory);
    this.eyeL.sprite = newSkin.eyeLeft;
    this.SetInPlaceMirrorSprite(newSkin.eyeRight, newSkin.eyeLeft, this.eyeR);
    this.tl.sprite = newSkin.bearTileTL;
    this.SetSize(scale, this.tl);
    this.SetMirrorSprite(newSkin.bearTileTR, newSkin.bearTileTL, this.tr, scale);
    this.bl.sprite = newSkin.bearTileBL;
    this.SetSize(scale, this.bl);
    this.SetMirrorSprite(newSkin.bearTileBR, newSkin.bearTileBL, this.br, scale);
    this.nose.sprite = newSkin.bearMouth;
    ((Component) this.nose).gameObject.SetActive((Object) this.nose.sprite != (Object) null);
    this.lastSkin = newSkin;
  }

  private void SetSize(float scale, Image child)
  {
    // A part without a sprite keeps whatever size it already had.
    if (!((Object) child.sprite != (Object) null))
      return;
    Vector2 size = child.sprite.rect.size;
    ((Component) child).GetComponent<RectTransform>().sizeDelta = size * scale;
  }

  private void SetMirrorSprite(Sprite nativeSprite, Sprite mirroredSprite, Image target, float scale)
  {
    bool isMirrored = (Object) nativeSprite == (Object) null;
    target.sprite = isMirrored ? mirroredSprite : nativeSprite;
    ((Component) target).gameObject.SetActive((Object) target.sprite != (Object) null);
    RectTransform rectTransform = ((Component) target).GetComponent<RectTransform>();
    ((Transform) rectTransform).localScale = isMirrored ? new Vector3(-1f, 1f, 1f) : Vector3.one;
    // Sizing runs before the position below reads rect.width, so the offset uses the new size.
    this.SetSize(scale, target);
    // A scale of -1 on x flips the image about its pivot, so the flipped tile is moved right by
    // its own width. A native tile goes back to zero offset.
    rectTransform.anchoredPosition = isMirrored ? Vector2.right * rectTransform.rect.width : Vector2.zero;
  }

  private void SetInPlaceMirrorSprite(Sprite nativeSprite, Sprite mirroredSprite, Image target)
  {
    // Unlike SetMirrorSprite, this changes only the sprite, visibility and flip, and leaves size
    // and position to the caller.
    bool isMirrored = (Object) nativeSprite == (Object) null;
    target.sprite = isMirrored ? mirroredSprite : nativeSprite;
    ((Component) target).gameObject.SetActive((Object) target.sprite != (Object) null);
    ((Component) target).transform.localScale = isMirrored ? new Vector3(-1f, 1f, 1f) : Vector3.one;
  }
}
