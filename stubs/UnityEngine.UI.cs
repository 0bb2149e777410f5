// Stand-in for Unity's UI (UnityEngine.UI): the raw image that Mod.cs draws its vignette with.
namespace UnityEngine.UI;

public sealed class RawImage : Component
{
    public RectTransform rectTransform { get; } = new();
    public Texture2D texture;
    public bool raycastTarget = true;
    public Color color = Color.white;
}
