// Stand-in for BoneLib (not the real library): BoneMenu, a tree of pages and their elements.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        public string Name { get; }
        public Color Color { get; }
        protected Element(string name, Color color) { Name = name; Color = color; }
    }

    public class FunctionElement : Element
    {
        public readonly Action Callback;
        public FunctionElement(string name, Color color, Action callback) : base(name, color) { Callback = callback; }
    }

    public class BoolElement : Element
    {
        public bool Value;
        public readonly Action<bool> Callback;
        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color) { Value = value; Callback = callback; }
    }

    public class FloatElement : Element
    {
        public float Value;
        public readonly float Increment, Min, Max;
        public readonly Action<float> Callback;
        public FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback) : base(name, color)
        { Value = value; Increment = increment; Min = min; Max = max; Callback = callback; }
    }

    public class StringElement : Element
    {
        public string Value;
        public readonly Action<string> Callback;
        public StringElement(string name, Color color, string value, Action<string> callback) : base(name, color) { Value = value; Callback = callback; }
    }

    // The link a parent page shows for each child page.
    public class PageLinkElement : Element
    {
        public readonly Page Page;
        public PageLinkElement(Page page) : base(page.Name, page.Color) { Page = page; }
    }

    public class Page
    {
        public static Page Root { get; } = new Page("BoneMenu", Color.white, null);

        public string Name { get; }
        public Color Color { get; }
        public Page Parent { get; }
        public readonly List<Element> Elements = new List<Element>();

        Page(string name, Color color, Page parent) { Name = name; Color = color; Parent = parent; }

        // A child page of the same name is reused rather than added twice.
        public Page CreatePage(string name, Color color, int maxElements = 0)
        {
            foreach (var e in Elements)
                if (e is PageLinkElement link && link.Name == name) return link.Page;
            return Add(new PageLinkElement(new Page(name, color, this))).Page;
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));
        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) => Add(new BoolElement(name, color, startValue, callback));
        public FloatElement CreateFloat(string name, Color color, float startValue, float increment, float minValue, float maxValue, Action<float> callback)
            => Add(new FloatElement(name, color, startValue, increment, minValue, maxValue, callback));
        public StringElement CreateString(string name, Color color, string startValue, Action<string> callback) => Add(new StringElement(name, color, startValue, callback));

        // Clears the elements and so the child pages too: a page created again afterwards starts empty.
        public void RemoveAll() => Elements.Clear();

        T Add<T>(T element) where T : Element { Elements.Add(element); return element; }
    }
}
