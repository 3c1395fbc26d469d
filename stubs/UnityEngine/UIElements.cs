// Stand-in for Unity's UI Toolkit: no layout, style sheets or rendering; the host sets layout and
// style values and sends the events, as Unity's passes would.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum FlexDirection { Row, ColumnReverse }
    public enum Justify { SpaceBetween }
    public enum Position { Absolute }

    public record struct StyleBackground(Texture2D texture);

    public class Style
    {
        public FlexDirection flexDirection;
        public float flexGrow, left, bottom;
        public Justify justifyContent;
        public Position position;
        public StyleBackground backgroundImage;
    }

    /// <summary>
    /// These are plain fields that the host sets, whereas in Unity the resolved style is read-only
    /// and computed from style sheets and layout.
    /// </summary>
    public class ResolvedStyle
    {
        public Color color, unityTextOutlineColor;
        public float unityTextOutlineWidth;
    }

    public record struct CustomStyleProperty<T>(string name);

    public interface ICustomStyle
    {
        bool TryGetValue(CustomStyleProperty<Color> property, out Color value);
    }

    /// <summary>Custom style values by property name, as a style sheet would set them.</summary>
    public class CustomStyle : Dictionary<string, Color>, ICustomStyle
    {
        /// <summary>
        /// Only Color lookups exist here, whereas Unity's ICustomStyle also reads floats, ints,
        /// bools, strings and textures.
        /// </summary>
        public bool TryGetValue(CustomStyleProperty<Color> property, out Color value) => TryGetValue(property.name, out value);
    }

    public class EventBase { }
    public class GeometryChangedEvent : EventBase { }
    public class CustomStyleResolvedEvent : EventBase
    {
        public ICustomStyle customStyle { get; set; }
    }

    public class VisualElement
    {
        private readonly List<VisualElement> _children = new();
        private readonly List<Action<EventBase>> _callbacks = new();

        public string name { get; set; }
        public bool visible { get; set; } = true;
        public Rect layout { get; set; } = new(float.NaN, float.NaN, float.NaN, float.NaN);
        public Style style { get; } = new();
        public ResolvedStyle resolvedStyle { get; } = new();
        /// <summary>
        /// The host can write these values and they start empty, whereas in Unity custom style
        /// values come only from style sheets.
        /// </summary>
        public CustomStyle customStyle { get; } = new();

        public void Add(VisualElement child) => _children.Add(child);
        public void Clear() => _children.Clear();
        public IEnumerable<VisualElement> Children() => _children;

        public void RegisterCallback<T>(Action<T> callback) where T : EventBase =>
            _callbacks.Add(e => { if (e is T t) callback(t); });

        public void SendEvent(EventBase e) => _callbacks.ForEach(callback => callback(e));

        public class UxmlTraits
        {
            public virtual void Init(VisualElement ve, IUxmlAttributes bag, CreationContext cc) { }
        }

        public class UxmlFactory : UxmlFactory<VisualElement, UxmlTraits> { }
    }

    public class Label : VisualElement
    {
        public string text { get; set; }
    }

    public interface IUxmlAttributes
    {
        bool TryGetAttributeValue(string attributeName, out string value);
    }

    public struct CreationContext { }

    public abstract class TypedUxmlAttributeDescription<T>
    {
        public string name { get; set; }
        public T defaultValue { get; set; }
        protected abstract T Parse(string value);

        public T GetValueFromBag(IUxmlAttributes bag, CreationContext cc) =>
            bag.TryGetAttributeValue(name, out var value) ? Parse(value) : defaultValue;
    }

    public class UxmlStringAttributeDescription : TypedUxmlAttributeDescription<string>
    {
        protected override string Parse(string value) => value;
    }

    public class UxmlBoolAttributeDescription : TypedUxmlAttributeDescription<bool>
    {
        protected override bool Parse(string value) => bool.Parse(value);
    }

    public class UxmlFactory<TCreatedType, TTraits>
        where TCreatedType : VisualElement, new() where TTraits : VisualElement.UxmlTraits, new()
    {
        public VisualElement Create(IUxmlAttributes bag, CreationContext cc)
        {
            var element = new TCreatedType();
            new TTraits().Init(element, bag, cc);
            return element;
        }
    }
}
