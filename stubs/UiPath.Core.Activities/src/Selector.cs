// Stands in for the selectors of the maker's UI automation activities package (UiPath.Core.Activities,
// namespace UiPath.Core; not in these sources): selectors, their tags and attributes, as text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace UiPath.Core
{
    [Flags]
    public enum SelectorSerializationFlags
    {
        None = 0,
        /// <summary>One tag per line.</summary>
        Beautify = 1
    }

    public enum TagSerializationFormat
    {
        Default,
        CloudStudio
    }

    /// <summary>
    /// One attribute of a selector tag: name='value'. An inactive attribute stays in the tag but is
    /// not written out.
    /// </summary>
    public class SelectorAttribute
    {
        private readonly string _name;
        private object _value;
        private bool _active;

        public SelectorAttribute(string name, object value, bool active = true)
        {
            _name = name;
            _value = value;
            _active = active;
        }

        public string GetName() => _name;
        public object GetValue() => _value;
        public void SetValue(object value) => _value = value;
        public bool IsActive() => _active;
        public void SetActive(bool active) => _active = active;
        public SelectorAttribute Clone() => new SelectorAttribute(_name, _value, _active);
    }

    /// <summary>
    /// One tag of a selector, e.g. &lt;wnd app='notepad.exe' cls='Notepad' /&gt;.
    /// </summary>
    public class SelectorTag
    {
        private static readonly Regex AttributeRegex = new Regex(@"([\w:-]+)\s*=\s*(?:'([^']*)'|""([^""]*)"")");
        private readonly List<SelectorAttribute> _attributes = new List<SelectorAttribute>();

        public SelectorTag(string tagName)
        {
            TagName = tagName;
            IsActive = true;
        }

        public string TagName { get; }
        public bool IsActive { get; set; }

        internal static SelectorTag Parse(string tagName, string attributes)
        {
            var tag = new SelectorTag(tagName);
            foreach (Match m in AttributeRegex.Matches(attributes))
                tag._attributes.Add(new SelectorAttribute(m.Groups[1].Value, m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value));
            return tag;
        }

        public IEnumerable<SelectorAttribute> GetAttributes() => _attributes;

        public void SetAttribute(string name, object value)
        {
            var attribute = _attributes.FirstOrDefault(a => a.GetName() == name);
            if (attribute == null)
                _attributes.Add(new SelectorAttribute(name, value));
            else
                attribute.SetValue(value);
        }

        public void AddAttribute(SelectorAttribute attribute)
        {
            RemoveAttribute(attribute.GetName());
            _attributes.Add(attribute);
        }

        public void RemoveAttribute(string name) => _attributes.RemoveAll(a => a.GetName() == name);

        public void SetIndexAttribute(int index) => SetAttribute("idx", index);
        public void RemoveIndexAttribute() => RemoveAttribute("idx");

        public Selector AsSelector()
        {
            var selector = new Selector();
            selector.AddTag(this);
            return selector;
        }

        public SelectorTag Clone()
        {
            var tag = new SelectorTag(TagName) { IsActive = IsActive };
            tag._attributes.AddRange(_attributes.Select(a => a.Clone()));
            return tag;
        }

        /// <summary>
        /// The tag with its active attributes; omitted (inactive) tags are written too.
        /// </summary>
        public string ToStringNoOmit(TagSerializationFormat format = TagSerializationFormat.Default)
        {
            var text = new StringBuilder("<").Append(TagName);
            foreach (var attribute in _attributes.Where(a => a.IsActive()))
                text.Append(' ').Append(attribute.GetName()).Append("='").Append(attribute.GetValue()).Append('\'');
            return text.Append(" />").ToString();
        }

        public override string ToString() => ToStringNoOmit();
    }

    /// <summary>
    /// A selector: the tags that lead to a UI element, from its top window down. A selector that
    /// starts at a top-level window is "top level"; a partial one is relative to a container.
    /// </summary>
    public class Selector
    {
        private static readonly Regex TagRegex = new Regex(@"<\s*(\w+)([^>]*?)/?\s*>");
        private static readonly string[] TopLevelTags = { "wnd", "html", "java", "sap" };
        private readonly List<SelectorTag> _tags = new List<SelectorTag>();
        private bool? _isTopLevel;

        public Selector()
        {
        }

        public Selector(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;
            var matches = TagRegex.Matches(text);
            if (matches.Count == 0)
                throw new ArgumentException($"'{text}' is not a valid selector.");
            foreach (Match m in matches)
                _tags.Add(SelectorTag.Parse(m.Groups[1].Value, m.Groups[2].Value));
        }

        /// <summary>When set, tags whose IsActive is false are left out of the text.</summary>
        public bool UseOmit { get; set; } = true;

        public List<SelectorTag> GetTags() => _tags;
        public int GetTagCount() => _tags.Count;
        public bool IsEmpty() => _tags.Count == 0;
        public void AddTag(SelectorTag tag) => _tags.Add(tag);

        public void Concat(Selector other) => _tags.AddRange(other._tags);

        public Selector Subselector(int start, int count)
        {
            var selector = new Selector { UseOmit = UseOmit };
            selector._tags.AddRange(_tags.Skip(start).Take(count));
            return selector;
        }

        public bool IsTopLevel() =>
            _isTopLevel ?? (_tags.Count > 0 && TopLevelTags.Contains(_tags[0].TagName) && !_tags[0].GetAttributes().Any(a => a.GetName() == "up"));

        public Selector SetIsTopLevel(bool isTopLevel)
        {
            _isTopLevel = isTopLevel;
            return this;
        }

        public Selector Clone()
        {
            var selector = new Selector { UseOmit = UseOmit, _isTopLevel = _isTopLevel };
            selector._tags.AddRange(_tags.Select(t => t.Clone()));
            return selector;
        }

        public bool IsEqual(Selector other) => other != null && ToString() == other.ToString();

        /// <summary>
        /// Whether the selector finds an element within the timeout (ms). Finding needs the UI
        /// automation driver, which is absent here, so nothing is found.
        /// </summary>
        public bool IsValid(int timeout) => UiElement.Find(this, timeout) != null;

        public override string ToString() => ToString(SelectorSerializationFlags.None);

        public string ToString(SelectorSerializationFlags flags) =>
            string.Join(flags.HasFlag(SelectorSerializationFlags.Beautify) ? Environment.NewLine : "",
                _tags.Where(t => !UseOmit || t.IsActive).Select(t => t.ToStringNoOmit()));
    }
}
