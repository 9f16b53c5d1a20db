// Stands in for BoneLib's BoneMenu: the in-game menu of pages. Page.Root holds the mods' pages;
// each page keeps its elements in the order they were made (a page made with a link also shows in
// its parent as a PageLinkElement). The host lists Elements and uses them as a player would:
// FunctionElement.Press, BoolElement.Set, FloatElement.Increase / Decrease / Set (steps of
// Increment, kept within MinValue..MaxValue), EnumElement.Next / Previous / Set (through the
// enum's values, wrapping round), PageLinkElement.LinkedPage to open a page. Every change of a
// value goes through the element's callback, as in the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public class Page
    {
        private static Page? root;

        private readonly List<Element> elements = new List<Element>();
        private readonly List<Page> children = new List<Page>();

        private Page(string name, Color color)
        {
            Name = name;
            Color = color;
        }

        public static Page Root => root ??= new Page("BoneMenu", Color.white);

        public string Name { get; }
        public Color Color { get; }
        public IReadOnlyList<Element> Elements => elements;

        // A name made twice on the same page gives the page made the first time.
        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            Page? page = null;
            foreach (Page p in children)
                if (p.Name == name) { page = p; break; }
            if (page == null)
            {
                page = new Page(name, color);
                children.Add(page);
            }
            if (createLink && !elements.Exists(e => e is PageLinkElement link && link.LinkedPage == page))
                elements.Add(new PageLinkElement(page));
            return page;
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback)
        {
            return Add(new FunctionElement(name, color, callback));
        }

        public BoolElement CreateBool(string name, Color color, bool startingValue, Action<bool> callback)
        {
            return Add(new BoolElement(name, color, startingValue, callback));
        }

        public FloatElement CreateFloat(string name, Color color, float startingValue, float increment,
            float minValue, float maxValue, Action<float> callback)
        {
            return Add(new FloatElement(name, color, startingValue, increment, minValue, maxValue, callback));
        }

        public EnumElement CreateEnum(string name, Color color, Enum startingValue, Action<Enum> callback)
        {
            return Add(new EnumElement(name, color, startingValue, callback));
        }

        private T Add<T>(T element) where T : Element
        {
            elements.Add(element);
            return element;
        }
    }

    public abstract class Element
    {
        protected Element(string name, Color color)
        {
            ElementName = name;
            ElementColor = color;
        }

        public string ElementName { get; set; }
        public Color ElementColor { get; set; }

        public override string ToString() => ElementName;
    }

    public class PageLinkElement : Element
    {
        internal PageLinkElement(Page page) : base(page.Name, page.Color)
        {
            LinkedPage = page;
        }

        public Page LinkedPage { get; }

        public override string ToString() => ElementName + " >";
    }

    public class FunctionElement : Element
    {
        private readonly Action callback;

        internal FunctionElement(string name, Color color, Action callback) : base(name, color)
        {
            this.callback = callback;
        }

        public void Press() => callback();
    }

    public class BoolElement : Element
    {
        private readonly Action<bool> callback;

        internal BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color)
        {
            Value = value;
            this.callback = callback;
        }

        public bool Value { get; private set; }

        public void Set(bool value)
        {
            Value = value;
            callback(value);
        }

        public override string ToString() => ElementName + ": " + (Value ? "on" : "off");
    }

    public class FloatElement : Element
    {
        private readonly Action<float> callback;

        internal FloatElement(string name, Color color, float value, float increment, float minValue, float maxValue,
            Action<float> callback) : base(name, color)
        {
            Value = value;
            Increment = increment;
            MinValue = minValue;
            MaxValue = maxValue;
            this.callback = callback;
        }

        public float Value { get; private set; }
        public float Increment { get; }
        public float MinValue { get; }
        public float MaxValue { get; }

        public void Increase() => Set(Value + Increment);

        public void Decrease() => Set(Value - Increment);

        public void Set(float value)
        {
            Value = Math.Max(MinValue, Math.Min(MaxValue, value));
            callback(Value);
        }

        public override string ToString() =>
            ElementName + ": " + Value.ToString("0.#####", CultureInfo.InvariantCulture);
    }

    public class EnumElement : Element
    {
        private readonly Action<Enum> callback;

        internal EnumElement(string name, Color color, Enum value, Action<Enum> callback) : base(name, color)
        {
            Value = value;
            this.callback = callback;
        }

        public Enum Value { get; private set; }

        public void Next() => Step(1);

        public void Previous() => Step(-1);

        public void Set(Enum value)
        {
            Value = value;
            callback(value);
        }

        private void Step(int by)
        {
            Array values = Enum.GetValues(Value.GetType());
            int at = Array.IndexOf(values, Value);
            int next = ((at < 0 ? 0 : at + by) % values.Length + values.Length) % values.Length;
            Set((Enum)values.GetValue(next)!);
        }

        public override string ToString() => ElementName + ": " + Value;
    }
}
