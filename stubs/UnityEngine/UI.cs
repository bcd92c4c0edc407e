// Stand-in for Unity UI (UnityEngine.UI), its event system interfaces (UnityEngine.EventSystems) and
// TextMesh Pro's text components (TMPro): plain state the host reads, Button clicks, Slider values.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerUpHandler : IEventSystemHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IDragHandler : IEventSystemHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public class PointerEventData
    {
        public Vector2 position { get; set; }
    }

    public abstract class UIBehaviour : MonoBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;

        public virtual bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        private float _fillAmount = 1f;

        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled
        }

        public enum FillMethod
        {
            Horizontal,
            Vertical,
            Radial90,
            Radial180,
            Radial360
        }

        public Sprite sprite { get; set; }

        public Type type { get; set; }

        public FillMethod fillMethod { get; set; }

        public bool fillClockwise { get; set; } = true;

        public float fillAmount
        {
            get { return _fillAmount; }
            set { _fillAmount = Mathf.Clamp01(value); }
        }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;

        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>
        /// Any click fires onClick here when the button is active and interactable, because this
        /// stub's PointerEventData has no button field; Unity's Button ignores clicks that are not
        /// the left button.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (isActiveAndEnabled && interactable)
            {
                onClick.Invoke();
            }
        }
    }

    public class Slider : Selectable
    {
        private float _minValue;
        private float _maxValue = 1f;
        private float _value;

        public class SliderEvent : UnityEvent<float>
        {
        }

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public RectTransform fillRect { get; set; }

        public bool wholeNumbers { get; set; }

        public float minValue
        {
            get { return _minValue; }
            // A clamp caused by a new minimum or maximum changes the value silently in this stub,
            // while Unity's Slider invokes onValueChanged when that changes the value.
            set
            {
                _minValue = value;
                SetValueWithoutNotify(_value);
            }
        }

        public float maxValue
        {
            get { return _maxValue; }
            set
            {
                _maxValue = value;
                SetValueWithoutNotify(_value);
            }
        }

        public float value
        {
            get { return _value; }
            set
            {
                float previous = _value;
                SetValueWithoutNotify(value);

                if (previous != _value)
                {
                    onValueChanged.Invoke(_value);
                }
            }
        }

        /// <summary>
        /// Only the value is stored here: fillRect and the handle are never moved, unlike Unity,
        /// which updates the visuals.
        /// </summary>
        public virtual void SetValueWithoutNotify(float input)
        {
            float clamped = Mathf.Clamp(input, _minValue, _maxValue);
            _value = wholeNumbers ? Mathf.RoundToInt(clamped) : clamped;
        }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        Left = 0x101,
        Center = 0x102
    }

    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public virtual string text { get; set; } = string.Empty;

        public override UnityEngine.Color color { get; set; } = UnityEngine.Color.white;

        public float fontSize { get; set; } = 36f;

        public TextAlignmentOptions alignment { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
