// Stand-in for Unity's UI (UnityEngine.UI) and ads (UnityEngine.Advertisements), not Unity itself:
// only the members that the game's code and the example call. Ads are not rebuilt.
namespace UnityEngine.UI
{
    public class Text : Component
    {
        public string text = "";
    }

    public class InputField : Component
    {
        public string text = "";
    }

    public class Image : Component
    {
        public Sprite sprite;
    }

    public class ScrollRect : Component
    {
        public Vector2 normalizedPosition;
    }
}

namespace UnityEngine.Advertisements
{
}
