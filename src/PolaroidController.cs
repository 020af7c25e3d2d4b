using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The snapshot shown after a match or a versus result: it appears with a flash, holds its
/// caption, and keeps the picture taken as a texture for sharing.
/// </summary>
public class PolaroidController : MonoBehaviour
{
	[SerializeField] MadlibsCanvas polaroidUICanvas;
	[SerializeField] Text caption;
	[SerializeField] float flashDelay = 0.5f;
	[SerializeField] int pictureWidth = 512;
	[SerializeField] int pictureHeight = 512;

	Texture2D picture;

	public MadlibsCanvas PolaroidUICanvas { get { return polaroidUICanvas; } }

	public Texture2D PolaroidTexture
	{
		get
		{
			if (picture == null)
			{
				picture = new Texture2D(pictureWidth, pictureHeight);
			}
			return picture;
		}
	}

	public void PrepForAppear(string message)
	{
		caption.text = message;
		picture = null;
	}

	public void Appear(Action onFlash)
	{
		gameObject.SetActive(true);
		StartCoroutine(FlashThen(onFlash));
	}

	IEnumerator FlashThen(Action onFlash)
	{
		yield return new WaitForSeconds(flashDelay);
		// The picture is taken at the flash.
		picture = new Texture2D(pictureWidth, pictureHeight);
		if (onFlash != null) onFlash();
	}

	public void Hide()
	{
		gameObject.SetActive(false);
	}
}
