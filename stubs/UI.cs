/*
 * Stand-in for Unity's UI and TextMeshPro: the images, buttons and texts the mod builds and reads,
 * holding their values with nothing drawn.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced }

        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
    }

    public struct Navigation
    {
        public enum Mode { None, Automatic }

        public Mode mode;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        public Navigation navigation = new Navigation { mode = Navigation.Mode.Automatic };
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent
        {
            private readonly List<Action> listeners = new List<Action>();

            public void AddListener(Action call) => listeners.Add(call);

            public void Invoke()
            {
                foreach (Action call in listeners.ToArray()) call();
            }

            internal ButtonClickedEvent Copy()
            {
                ButtonClickedEvent copy = new ButtonClickedEvent();
                copy.listeners.AddRange(listeners);
                return copy;
            }
        }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        internal override Component CopyFor(GameObject owner)
        {
            Button copy = (Button)base.CopyFor(owner);
            // The clone gets every listener added with AddListener. Unity copies only the
            // persistent listeners serialized on the button, so listeners added at run time do not
            // carry over to a clone there.
            copy.onClick = onClick.Copy();
            return copy;
        }
    }
}

namespace TMPro
{
    public enum TextWrappingModes { NoWrap, Normal }

    public enum TextAlignmentOptions { Left, Center }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public float fontSizeMin = 10f;
        public TextAlignmentOptions alignment = TextAlignmentOptions.Left;
    }
}
