// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events and the
// Canvas of the UI module), written from FarmHand's calls: canvases, images, buttons, sliders, drag
// events. Nothing is drawn; the start reads the widgets and presses them.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public bool pixelPerfect;
        public int sortingOrder;
        /// The stand-in's screen is the 1920 x 1080 reference size, so the UI is never scaled.
        public float scaleFactor => 1f;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void Invoke() { foreach (var call in _calls.ToArray()) call(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void Invoke(T0 arg0) { foreach (var call in _calls.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }

    public class PointerEventData
    {
        public Vector2 delta;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        /// <summary>
        /// Null when the object was made with a plain Transform, unlike Unity, where adding a
        /// Graphic puts a RectTransform in its place.
        /// </summary>
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class RawImage : Graphic
    {
        public Texture texture;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor;
    }

    public struct Navigation
    {
        public enum Mode { None = 0 }
        public Mode mode;
    }

    public class Selectable : Behaviour
    {
        public Graphic targetGraphic;
        public ColorBlock colors;
        public Navigation navigation;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight }
        public class SliderEvent : UnityEvent<float> { }

        private float _value;
        public Direction direction;
        /// <summary>
        /// Changing minValue, maxValue or wholeNumbers here leaves the stored value as it was,
        /// unlike Unity, which fits the value to the new range at once.
        /// </summary>
        public float minValue;
        public float maxValue = 1f;
        public bool wholeNumbers;
        public RectTransform handleRect;
        public SliderEvent onValueChanged = new SliderEvent();

        /// Clamped to the range and rounded for whole numbers; a change tells the listeners.
        public float value
        {
            get => _value;
            set
            {
                float v = Fit(value);
                if (v == _value) return;
                _value = v;
                // The handleRect is never moved, unlike Unity, which places the handle again on
                // each change of value.
                onValueChanged.Invoke(v);
            }
        }

        public void SetValueWithoutNotify(float input) => _value = Fit(input);

        private float Fit(float v)
        {
            v = Mathf.Clamp(v, minValue, maxValue);
            return wholeNumbers ? Mathf.Round(v) : v;
        }
    }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ScaleWithScreenSize = 1 }
        public enum ScreenMatchMode { MatchWidthOrHeight }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public ScreenMatchMode screenMatchMode;
        public float matchWidthOrHeight;
    }

    public class GraphicRaycaster : Behaviour { }
}
