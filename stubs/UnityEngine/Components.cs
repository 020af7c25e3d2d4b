// Stand-in for Unity's rendering, animation, audio, physics and layout components (written for
// this project): they hold the state the game sets; nothing is drawn or heard.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled = true;
        public int sortingOrder;
        /// <summary>Visible while enabled and active: nothing is culled by a camera here.</summary>
        public bool isVisible { get { return enabled && gameObject.activeInHierarchy; } }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms }
    public class RuntimeAnimatorController : Object { }

    /// <summary>Animations play out at once: the frame a trigger is set the animator is in
    /// transition; from the next frame on it is at rest, in whatever state the game asks about.</summary>
    public struct AnimatorStateInfo
    {
        internal bool atRest;
        /// <summary>
        /// Only 0 at rest and 1 in transition, unlike Unity, where it hashes the current state's
        /// full path.
        /// </summary>
        public int fullPathHash { get { return atRest ? 0 : 1; } }
        public bool IsName(string n) { return atRest; }
    }

    /// <summary>Parameters are stored; every state reports finished.</summary>
    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        public AnimatorCullingMode cullingMode;
        public RuntimeAnimatorController runtimeAnimatorController;
        /// <summary>Triggers set and not reset, in order: what the game asked the animation to do.</summary>
        public readonly List<string> Triggers = new List<string>();
        int lastTriggerFrame = -1;
        public void SetTrigger(string n)
        {
            parameters[n] = true; Triggers.Add(n); lastTriggerFrame = Time.frameCount;
            // A dialog's show state makes its CanvasGroup interactable and its hide state not, as its clips do.
            var group = n == "on-show" || n == "on-hide" ? GetComponent<CanvasGroup>() : null;
            if (group != null) group.interactable = n == "on-show";
            PlayClipEvents(n);
        }
        /// <summary>The clip that a trigger, or a bool set true, plays calls its events on the object when it ends, at the end of this frame.</summary>
        void PlayClipEvents(string n)
        {
            foreach (var e in clipEvents)
                if (e.trigger == n) StandIn.Frame.Later(() => { if (gameObject != null && gameObject.activeInHierarchy) gameObject.SendMessage(e.function); });
        }
        /// <summary>The events of the clips that triggers and bools play, as the editor set them: a method called on the object.</summary>
        [Serializable] public class ClipEvent { public string trigger; public string function; }
        public List<ClipEvent> clipEvents = new List<ClipEvent>();
        public void ResetTrigger(string n) { parameters[n] = false; }
        public void SetBool(string n, bool v) { parameters[n] = v; if (v) PlayClipEvents(n); }
        public bool GetBool(string n) { return parameters.TryGetValue(n, out var v) && v is bool b && b; }
        public void SetInteger(string n, int v) { parameters[n] = v; }
        /// <summary>
        /// The layer argument is ignored, unlike Unity, where each layer has its own state.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) { return new AnimatorStateInfo { atRest = Time.frameCount > lastTriggerFrame }; }
    }

    public class AnimationClip : Object { }
    public class AnimationState
    {
        public float normalizedTime;
    }
    public class Animation : Behaviour, IEnumerable
    {
        readonly List<AnimationState> states = new List<AnimationState>();
        public AnimationClip clip;
        /// <summary>
        /// Never playing, and Play starts nothing, unlike Unity; states is never filled, so Rewind
        /// and enumeration do nothing.
        /// </summary>
        public bool isPlaying { get { return false; } }
        public bool Play() { return true; }
        public void Rewind() { foreach (var s in states) s.normalizedTime = 0; }
        public IEnumerator GetEnumerator() { return states.GetEnumerator(); }
    }

    public class AudioClip : Object { }
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public bool isPlaying { get; private set; }
        /// <summary>Every clip played, in order.</summary>
        public readonly List<AudioClip> Played = new List<AudioClip>();
        public void Play() { isPlaying = true; Played.Add(clip); }
        public void Stop() { isPlaying = false; }
        /// <summary>
        /// The volume argument is ignored and isPlaying is left as it was; Unity plays the clip at
        /// that volume scale.
        /// </summary>
        public void PlayOneShot(AudioClip c, float v) { Played.Add(c); }
    }
    public class AudioListener : Behaviour
    {
        public static float volume = 1f;
    }

    public class Collider2D : Behaviour { }
    public class BoxCollider2D : Collider2D
    {
        public Vector2 size = Vector2.one;
    }
    public struct RaycastHit2D
    {
        public Collider2D collider;
        public Transform transform { get { return collider == null ? null : collider.transform; } }
    }
    public static class Physics2D
    {
        /// <summary>
        /// Always a hit with no collider, so its transform is null, unlike Unity, which tests the
        /// scene's 2D colliders along the ray.
        /// </summary>
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction) { return new RaycastHit2D(); }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction; }
    }

    public class Camera : Behaviour
    {
        public float orthographicSize = 5f;
        /// <summary>
        /// Any camera found, unlike Unity, which gives the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main { get { return Object.FindObjectOfType<Camera>(); } }
        /// <summary>
        /// The point comes back unchanged, unlike Unity, which maps it through the camera's
        /// projection.
        /// </summary>
        public Vector3 ScreenToWorldPoint(Vector3 p) { return p; }
        public Ray ScreenPointToRay(Vector3 p) { return new Ray(p, Vector3.forward); }
    }

    public class ParticleSystem : Component
    {
        public int maxParticles = 1000;
        public int particleCount { get; private set; }
        /// <summary>
        /// The count only grows: it is not capped by maxParticles and no particle dies, unlike
        /// Unity.
        /// </summary>
        public void Emit(int count) { particleCount += count; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }
    public class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipmap)
        {
            this.width = width; this.height = height;
            pixels = new Color[width * height];
        }
        public Color GetPixel(int x, int y) { return pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)]; }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        public Color[] GetPixels() { return (Color[])pixels.Clone(); }
        public Color[] GetPixels(int x, int y, int w, int h)
        {
            var r = new Color[w * h];
            for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) r[j * w + i] = GetPixel(x + i, y + j);
            return r;
        }
        public void SetPixels(Color[] c) { pixels = (Color[])c.Clone(); }
        public void SetPixels(int x, int y, int w, int h, Color[] c) { for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) SetPixel(x + i, y + j, c[j * w + i]); }
        /// <summary>
        /// Does nothing, unlike Unity, which uploads the pixels to the GPU; reads here come from
        /// the same array.
        /// </summary>
        public void Apply() { }
        /// <summary>Uncompressed PNG (stored deflate blocks) of the pixels.</summary>
        public byte[] EncodeToPNG() { return ImageEncoding.Png(width, height, pixels); }
        /// <summary>Encoded the same lossless way; the stand-in has no JPEG codec.</summary>
        public byte[] EncodeToJPG() { return EncodeToPNG(); }
    }

    static class ImageEncoding
    {
        internal static byte[] Png(int w, int h, Color[] px)
        {
            var raw = new MemoryStream();
            for (int y = h - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++)
                {
                    Color32 c = px[y * w + x];
                    raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a);
                }
            }
            var z = new MemoryStream();
            using (var zs = new System.IO.Compression.ZLibStream(z, System.IO.Compression.CompressionLevel.Optimal, true)) raw.WriteTo(zs);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new MemoryStream();
            WriteBE(ihdr, w); WriteBE(ihdr, h); ihdr.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", ihdr.ToArray());
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }
        static uint Crc(byte[] data)
        {
            uint c = 0xFFFFFFFF;
            foreach (var b in data)
            {
                c ^= b;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            }
            return c ^ 0xFFFFFFFF;
        }
        static void WriteBE(Stream s, int v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        static void Chunk(Stream s, string type, byte[] data)
        {
            WriteBE(s, data.Length);
            var td = System.Text.Encoding.ASCII.GetBytes(type);
            s.Write(td, 0, 4); s.Write(data, 0, data.Length);
            var crcData = new byte[4 + data.Length];
            td.CopyTo(crcData, 0); data.CopyTo(crcData, 4);
            WriteBE(s, (int)Crc(crcData));
        }
    }

    public enum FullScreenMovieControlMode { Hidden = 3 }
    public static class Handheld
    {
        /// <summary>
        /// Only logs the path; nothing is played.
        /// </summary>
        public static bool PlayFullScreenMovie(string path, Color bg, FullScreenMovieControlMode mode) { Debug.Log("movie " + path); return true; }
    }

    public class GUIStyle { public TextAnchor alignment; }
    public class GUISkin { public GUIStyle label = new GUIStyle(); }
    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
        public static Color color = Color.white;
        public static void Label(Rect r, string text) { }
    }

    public enum DrivenTransformProperties { AnchoredPositionX = 2, AnchoredPositionY = 4, SizeDelta = 12288 }
    public struct DrivenRectTransformTracker
    {
        /// <summary>
        /// Drives nothing, so the tracked properties stay editable, unlike Unity.
        /// </summary>
        public void Add(Object driver, RectTransform rt, DrivenTransformProperties p) { }
        public void Clear() { }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public Vector2 position;
    }
    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
    public interface ILayoutController { }
    public interface ILayoutSelfController : ILayoutController { }
    public static class LayoutRebuilder { public static void MarkLayoutForRebuild(RectTransform rt) { } }
    public class LayoutElement : UnityEngine.EventSystems.UIBehaviour
    {
        public float minWidth = -1, minHeight = -1, preferredWidth = -1, preferredHeight = -1, flexibleWidth = -1, flexibleHeight = -1;
    }
    public class LayoutGroup : UnityEngine.EventSystems.UIBehaviour { }
    public class GridLayoutGroup : LayoutGroup
    {
        public Vector2 spacing;
        public int constraintCount = 2;
    }
    public class ScrollRect : UnityEngine.EventSystems.UIBehaviour
    {
        public RectTransform content;
        public float verticalNormalizedPosition = 1f, horizontalNormalizedPosition;
    }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class FormerlySerializedAsAttribute : Attribute { }
}
