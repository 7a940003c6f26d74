// Stand-in for Unity's UI (UnityEngine.UIModule, UnityEngine.UI) and TextMeshPro as BONELAB's Il2Cpp build
// names it (Il2CppTMPro): canvases, images and texts hold what is set on them; nothing is drawn.
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode
    {
        WorldSpace
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
    }

    public static class RectTransformUtility
    {
        // Casts the screen point from the camera onto the rect's plane and tests the rect's bounds there.
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            Ray ray = cam.ScreenPointToRay(screenPoint);
            if (!new Plane(rect.forward, rect.position).Raycast(ray, out float enter))
            {
                return false;
            }

            Vector3 local = rect.InverseTransformPoint(ray.GetPoint(enter));
            return local.x >= -rect.pivot.x * rect.sizeDelta.x && local.x <= (1f - rect.pivot.x) * rect.sizeDelta.x &&
                   local.y >= -rect.pivot.y * rect.sizeDelta.y && local.y <= (1f - rect.pivot.y) * rect.sizeDelta.y;
        }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public sealed class Image : Graphic
    {
    }
}

namespace Il2CppTMPro
{
    public enum TextAlignmentOptions
    {
        Center = 514
    }

    public enum FontStyles
    {
        Normal = 0,
        Bold = 1
    }

    public sealed class TextMeshProUGUI : Graphic
    {
        public string text { get; set; }
        public float fontSize { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public FontStyles fontStyle { get; set; }
        public bool enableWordWrapping { get; set; }
    }
}
