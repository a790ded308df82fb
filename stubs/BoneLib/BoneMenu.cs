// Stand-in for BoneLib (not the real library): BoneMenu, a tree of pages and their elements.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        public string Name { get; }
        protected Element(string name) { Name = name; }
    }

    public class FunctionElement : Element
    {
        public readonly Action Callback;
        public FunctionElement(string name, Action callback) : base(name) { Callback = callback; }
    }

    public class BoolElement : Element
    {
        public bool Value;
        public readonly Action<bool> Callback;
        public BoolElement(string name, bool value, Action<bool> callback) : base(name) { Value = value; Callback = callback; }
    }

    public class FloatElement : Element
    {
        public float Value;
        public readonly float Increment, Min, Max;
        public readonly Action<float> Callback;
        public FloatElement(string name, float value, float increment, float min, float max, Action<float> callback) : base(name)
        { Value = value; Increment = increment; Min = min; Max = max; Callback = callback; }
    }

    public class StringElement : Element
    {
        public string Value;
        public readonly Action<string> Callback;
        public StringElement(string name, string value, Action<string> callback) : base(name) { Value = value; Callback = callback; }
    }

    // The link a parent page shows for each child page.
    public class PageLinkElement : Element
    {
        public readonly Page Page;
        public PageLinkElement(Page page) : base(page.Name) { Page = page; }
    }

    public class Page
    {
        public static Page Root { get; } = new Page("BoneMenu");

        public string Name { get; }
        public readonly List<Element> Elements = new List<Element>();

        Page(string name) { Name = name; }

        // A child page of the same name is reused rather than added twice.
        public Page CreatePage(string name, Color color, int maxElements = 0)
        {
            foreach (var e in Elements)
                if (e is PageLinkElement link && link.Name == name) return link.Page;
            return Add(new PageLinkElement(new Page(name))).Page;
        }

        /// <summary>
        /// Every Create method ignores its Color argument in this stub, while BoneLib draws the
        /// element in that colour.
        /// </summary>
        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, callback));
        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) => Add(new BoolElement(name, startValue, callback));
        public FloatElement CreateFloat(string name, Color color, float startValue, float increment, float minValue, float maxValue, Action<float> callback)
            => Add(new FloatElement(name, startValue, increment, minValue, maxValue, callback));
        public StringElement CreateString(string name, Color color, string startValue, Action<string> callback) => Add(new StringElement(name, startValue, callback));

        // Clears the elements and so the child pages too: a page created again afterwards starts empty.
        public void RemoveAll() => Elements.Clear();

        T Add<T>(T element) where T : Element { Elements.Add(element); return element; }
    }
}
