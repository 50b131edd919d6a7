// Stand-in for UnityEngine's rendering, particles, audio, animation, IMGUI, UI, EventSystems,
// Rendering, PostProcessing and Networking: property holders that draw and play nothing.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component { }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class LineRenderer : Renderer { }
    public class TrailRenderer : Renderer { }
    public class SpriteRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }
    public class Material : Object { }
    public sealed class MaterialPropertyBlock { }
    public class Shader : Object { }
    public class Texture : Object { }
    public class Texture2D : Texture { }
    public class RenderTexture : Texture { }
    public class Mesh : Object { }
    public class MeshFilter : Component { }
    public class Light : Behaviour { }
    public class Sprite : Object { }
    public class Gradient { }
    public class AnimationCurve { }
    public class ParticleSystem : Component { }
    public class Animator : Behaviour { }
    public class AnimationClip : Object { }
    public class AudioClip : Object { }
    public class AudioSource : Behaviour { }
    public class Font : Object { }
}
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour { }
    public class Image : Graphic { }
    public class Text : Graphic { }
}
namespace UnityEngine
{
    public class RectTransform : Transform { }
    public class Canvas : Behaviour { }
}
namespace UnityEngine.EventSystems
{
    public class BaseEventData { }
    public class PointerEventData : BaseEventData { }
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { }
    public interface IPointerExitHandler : IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { }
    public interface IDropHandler : IEventSystemHandler { }
    public class EventSystem : MonoBehaviour { }
}
namespace UnityEngine.Rendering
{
    public class CommandBuffer { }
    public enum CameraEvent { }
}
namespace UnityEngine.PostProcessing
{
    public class PostProcessingBehaviour : MonoBehaviour { }
    public class PostProcessingProfile : ScriptableObject { }
}
namespace UnityEngine.Rendering.PostProcessing
{
    public class PostProcessVolume : MonoBehaviour { }
}
namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable { public void Dispose() { } }
}
