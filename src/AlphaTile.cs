/*
 * Holds a tile's board reference, grid position and size, and forwards PreAppear, Appear and
 * Disappear calls to UnityEvents wired in the Inspector.
 */
using UnityEngine;
using UnityEngine.Events;

public class AlphaTile : MonoBehaviour
{
  public GameObject alphaBoard;

  public int x;
  public int y;
  public int width;
  public int height;

  public UnityEvent onPreAppear;
  public UnityEvent onAppear;
  public UnityEvent onDisappear;

  public AlphaTile (): base ()
  {
  }

  /// <summary>
  /// Returns this, so creation and setup can be chained in one expression.
  /// </summary>
  public AlphaTile Initialize( GameObject alphaBoard, int x, int y, int width, int height )
  {
    this.alphaBoard = alphaBoard;
    this.x = x;
    this.y = y;
    this.width = width;
    this.height = height;
    return this;
  }

  public void PreAppear()
  {
    onPreAppear.Invoke();
  }

  public void Appear()
  {
    onAppear.Invoke();
  }

  public void Disappear()
  {
    onDisappear.Invoke();
  }

  /// <summary>
  /// Example: x=2, y=3, width=1, height=1 gives "(2,3)[1,1]".
  /// </summary>
  public override string ToString ()
  {
    return string.Format ("({0},{1})[{2},{3}]", x, y, width, height);
  }
}
