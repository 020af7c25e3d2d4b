/*
 * Drags a content RectTransform inside this object's RectTransform to follow the pointer, then
 * lets it coast and springs it back inside the bounds. While InputManager reports scrolling,
 * Update moves the content by the pointer's world-space delta and records that frame's Velocity.
 * FixedUpdate keeps a queue of recent velocities, and on release Update replaces Velocity with
 * their average. While the pointer is not pressed, FixedUpdate decays Velocity, moves the content
 * by it, and calls ClampWithElasticity to ease it back inside. All bounds checks are done in this
 * transform's local space through GetContentCorners.
 */
using System.Collections.Generic;
using UnityEngine;

public class AScrollRect : MonoBehaviour {
	public RectTransform content;
	public float elasticity = 0.1f;
	public float decelerationRate = 0.9f;
	public bool vertical = true;
	public bool horizontal = true;
	public bool scrollIfContentSmaller;
	public bool doHardClampOnEnable = true;

	/// <summary>
	/// Sets how many FixedUpdate samples are kept: 0.5 s at a fixed step of 0.02 s keeps 25.
	/// </summary>
	public float velocityHistorySeconds = 0.5f;

	/// <summary>
	/// Pointer screen position from the previous Update, used as the start of the next frame's drag
	/// delta.
	/// </summary>
	Vector3 lastMousePosition;
	/// <summary>
	/// One Velocity sample is added per FixedUpdate and averaged on release.
	/// </summary>
	Queue<Vector3> velocities = new Queue<Vector3>();
	/// <summary>
	/// Set in OnEnable and consumed by the next Update, which does a full clamp.
	/// </summary>
	bool isHardClampRequested;

	RectTransform rectT;

	/// <summary>
	/// Reused buffer for GetWorldCorners, so bounds checks don't allocate on every call.
	/// </summary>
	Vector3[] cachedCorners = new Vector3[4];

	/// <summary>
	/// Velocity of the content dragged by the user.
	/// </summary>
	public Vector3 Velocity { get; set; }

	/// <summary>
	/// Reads the global input manager, so this is not limited to drags on this rect.
	/// </summary>
	public bool IsScrolling {
		get {
			return InputManager.instance.IsScrolling;
		}
	}

	/// <summary>
	/// Gives 0 when the content's left edge meets the viewport's left edge and 1 when the right
	/// edges meet. Example: viewport xMin -100 and width 200, content width 600, so Max is -500; a
	/// content xMin of -300 gives InverseLerp(-100, -500, -300) = 0.5.
	/// </summary>
	public float NormalisedXPosition {
		get {
			AxesPosition hpos = GetHorizontalPosition();

			return Mathf.InverseLerp(hpos.Min, hpos.Max, hpos.Value);
		}
		set {
			AxesPosition hpos = GetHorizontalPosition();

			float xPos = Mathf.Lerp(hpos.Min, hpos.Max, value);

			var localPos = transform.InverseTransformPoint(content.position);
			// Shifts the content by the gap between the target and current left edges, so the
			// content's pivot does not affect the result.
			var endPos = xPos + localPos.x - hpos.Value;

			localPos.x = endPos;
			content.position = transform.TransformPoint(localPos);
		}
	}

	/// <summary>
	/// Moves the content horizontally until worldPos sits at the viewport's horizontal centre; y
	/// and z are unchanged and no clamp is applied.
	/// </summary>
	public void CenterXOn(Vector3 worldPos) {
		Vector3 localPos = transform.InverseTransformPoint(worldPos);
		Vector3 contentLocalPos = transform.InverseTransformPoint(content.position);

		// This is the centre x of the viewport, not its half width.
		var hwidth = (rectT.rect.xMin + rectT.rect.xMax) / 2;

		var endPos = hwidth - localPos.x;
		contentLocalPos.x = contentLocalPos.x + endPos;

		content.position = transform.TransformPoint(contentLocalPos);
	}

	void Awake() {
		rectT = GetComponent<RectTransform>();
	}

	/// <summary>
	/// Clears the drag state so a velocity or pointer position left over from before the disable
	/// cannot move the content.
	/// </summary>
	void OnEnable() {
		Velocity = Vector3.zero;
		lastMousePosition = PlatformSpecifics.InputPosition;
		velocities.Clear();

		if (doHardClampOnEnable) isHardClampRequested = true;
	}

	void Update() {
		if (isHardClampRequested) {
			isHardClampRequested = false;
			// An elasticity of 1 closes the whole gap, snapping the content into bounds in one
			// step.
			ClampWithElasticity(1);
		}

		if (InputManager.instance.IsScrolling) {
			Vector3 mouseDelta = Vector3.zero;

			var from = lastMousePosition;
			// On the first scrolling frame the delta is measured from the press point, so movement
			// made before scrolling was recognised still counts.
			if (InputManager.instance.StartedScrolling) 
				from = InputManager.instance.MouseDownPosition;

			mouseDelta = Camera.main.ScreenToWorldPoint(PlatformSpecifics.InputPosition) - Camera.main.ScreenToWorldPoint(from);

			if (!vertical) mouseDelta.y = 0;
			if (!horizontal) mouseDelta.x = 0;

			// Rubber-band effect: while an edge is inside the viewport on this axis, the drag
			// moves the content only half as far.
			if (IsOutsideScrollRectHorizontal()) mouseDelta.x = mouseDelta.x / 2;
			if (IsOutsideScrollRectVertical()) mouseDelta.y = mouseDelta.y / 2;

			content.position = content.position + mouseDelta;
			// World units per second for this frame; FixedUpdate records it as a history sample.
			Velocity = mouseDelta / Time.deltaTime;
		}

		// On release, the flick speed becomes the average of the recent samples instead of only
		// the last frame. An empty queue leaves it at zero.
		if (PlatformSpecifics.GetInputUp(0)) {
			Velocity = Vector3.zero;
			foreach (var v in velocities) {
				Velocity += v;
			}
			if (velocities.Count > 0)
				Velocity /= velocities.Count;
		}

		lastMousePosition = PlatformSpecifics.InputPosition;
	}

	void FixedUpdate() {
		// Samples are added on every fixed step, including steps where there is no drag.
		velocities.Enqueue(Velocity);
		while (velocities.Count > (velocityHistorySeconds / Time.fixedDeltaTime)) {
			velocities.Dequeue();
		}
		if (!PlatformSpecifics.GetInputPressed(0)) {
			// Coasting stops below a squared speed of 0.0001, but Velocity is not set to zero.
			if (Velocity.sqrMagnitude > 0.0001f) {
				// With a rate of 0.9, about 35% of the speed is left after 10 fixed steps.
				Velocity *= decelerationRate;
				content.position = content.position + Velocity * Time.deltaTime;
			}
			// Runs on every fixed step while released, so the content keeps easing toward its
			// bounds.
			ClampWithElasticity(elasticity);
		}
	}

	/// <summary>
	/// Closes the fraction e of each gap per call. Example: the content's left edge at 40 with the
	/// viewport's xMin at 0 and e = 0.1 moves the content by -4.
	/// </summary>
	void ClampWithElasticity(float e) {	
		var rect = GetContentCorners();

		Vector3 endPos = transform.InverseTransformPoint(content.position);

		// When the content is narrower than the viewport, it is centred, because it cannot cover
		// both viewport edges.
		if (horizontal && IsContentNarrower(rect)) {
			var targetPos = (rectT.rect.xMin + rectT.rect.xMax) / 2;
			var contentPos = (rect.xMin + rect.xMax) / 2;
			endPos.x += ((targetPos - contentPos) * e);

		} else {
			// Otherwise, each content edge that leaves a gap inside the viewport is pulled toward
			// the matching viewport edge.
			if (rect.xMin > rectT.rect.xMin) {
				endPos.x += (rectT.rect.xMin - rect.xMin) * e;
			}
			if (rect.xMax < rectT.rect.xMax) {
				endPos.x += (rectT.rect.xMax - rect.xMax) * e;
			}
		}
		// The vertical axis follows the same rule, using height.
		if (vertical && IsContentSmaller(rect)) {
			var targetPos = (rectT.rect.yMin + rectT.rect.yMax) / 2;
			var contentPos = (rect.yMin + rect.yMax) / 2;
			endPos.y += ((targetPos - contentPos) * e);

		} else {
			if (rect.yMax < rectT.rect.yMax) {
				endPos.y += (rectT.rect.yMax - rect.yMax) * e;
			}
			if (rect.yMin > rectT.rect.yMin) {
				endPos.y += (rectT.rect.yMin - rect.yMin) * e;
			}
		}

		content.position = transform.TransformPoint(endPos);
	}

	bool IsContentNarrower(Rect contentCorners) {
		var result = (contentCorners.width < rectT.rect.width);
		return result;
	}
	bool IsContentSmaller(Rect contentCorners) {
		var result = contentCorners.height < rectT.rect.height;
		return result;
	}

	/// <summary>
	/// Unity returns world corners in the order bottom-left, top-left, top-right, bottom-right, so
	/// indices 0/3/2/1 give left/bottom/right/top. This holds as long as the content is not rotated
	/// relative to this transform.
	/// </summary>
	Rect GetContentCorners() {
		content.GetWorldCorners(cachedCorners);
		
		for (int i = 0; i < cachedCorners.Length; i++) {
			cachedCorners[i] = transform.InverseTransformPoint(cachedCorners[i]);
		}

		var rect = Rect.MinMaxRect(
			cachedCorners[0].x, cachedCorners[3].y,
			cachedCorners[2].x, cachedCorners[1].y);
		return rect;
	}

	/// <summary>
	/// Determines if the scroll rect is outside the content horizontally. This happens when touching
	/// and dragging it to the outside. E.g. in iTunes when scrolling to the bottom or top.
	/// </summary>
	/// <returns><c>true</c>, if scroll rect is outside content, <c>false</c> otherwise.</returns>
	bool IsOutsideScrollRectHorizontal() {
		// Also returns true whenever the content is narrower than the viewport, because at least
		// one edge must then sit inside it.
		Rect corners = GetContentCorners();
		
		if (corners.xMin > rectT.rect.xMin)
			return true;
		if (corners.xMax < rectT.rect.xMax)
			return true;
		
		return false;
	}
	bool IsOutsideScrollRectVertical() {
		Rect corners = GetContentCorners();
		
		if (corners.yMax < rectT.rect.yMax)
			return true;
		if (corners.yMin > rectT.rect.yMin)
			return true;
		
		return false;
	}

	/// <summary>
	/// Bounds and current value for one axis, in this transform's local space.
	/// </summary>
	private struct AxesPosition {
		public float Min;
		public float Max;
		public float Value;
	}

	/// <summary>
	/// Min is the viewport's left edge, Max is the content's left edge when the right edges line
	/// up, and Value is the content's current left edge. Despite its name, contentRect holds the
	/// viewport's rect.
	/// </summary>
	AxesPosition GetHorizontalPosition() {
		Rect contentRect = rectT.rect;
		Rect contentLimits = GetContentCorners();
		var endPos = contentRect.xMin - (contentLimits.width - contentRect.width);

		return new AxesPosition { Value = contentLimits.xMin, Max = endPos, Min = contentRect.xMin };
	}
}
