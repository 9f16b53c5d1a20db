// Stands in for BoneLib's BoneMenu: the in-game menu of pages. Page.Root holds the mods' pages;
// each page keeps its elements in the order they were made (a page made with a link also shows in
// its parent as a PageLinkElement). The host lists Elements and uses them as a player would:
// FunctionElement.Press, BoolElement.Set, FloatElement.Set (kept within the element's minimum and
// maximum), EnumElement.Set, PageLinkElement.LinkedPage to open a page. Every change of a value
// goes through the element's callback, as in the game.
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

        private Page(string name)
        {
            Name = name;
        }

        public static Page Root => root ??= new Page("BoneMenu");

        public string Name { get; }
        public IReadOnlyList<Element> Elements => elements;

        // A name made twice on the same page gives the page made the first time.
        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            // The color argument is ignored in this stub, and so is maxElements; in BoneLib a page
            // keeps its colour and shows its name in it. The color arguments of the Create methods
            // below are ignored the same way.
            Page? page = null;
            foreach (Page p in children)
                if (p.Name == name) { page = p; break; }
            if (page == null)
            {
                page = new Page(name);
                children.Add(page);
            }
            if (createLink && !elements.Exists(e => e is PageLinkElement link && link.LinkedPage == page))
                elements.Add(new PageLinkElement(page));
            return page;
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback)
        {
            return Add(new FunctionElement(name, callback));
        }

        public BoolElement CreateBool(string name, Color color, bool startingValue, Action<bool> callback)
        {
            return Add(new BoolElement(name, startingValue, callback));
        }

        public FloatElement CreateFloat(string name, Color color, float startingValue, float increment,
            float minValue, float maxValue, Action<float> callback)
        {
            // The increment argument is dropped in this stub, so values are only ever set
            // directly; in BoneLib it is the step that each press of the element's arrows adds or
            // takes away.
            return Add(new FloatElement(name, startingValue, minValue, maxValue, callback));
        }

        public EnumElement CreateEnum(string name, Color color, Enum startingValue, Action<Enum> callback)
        {
            return Add(new EnumElement(name, startingValue, callback));
        }

        private T Add<T>(T element) where T : Element
        {
            elements.Add(element);
            return element;
        }
    }

    public abstract class Element
    {
        protected Element(string name)
        {
            ElementName = name;
        }

        public string ElementName { get; }

        public override string ToString() => ElementName;
    }

    public class PageLinkElement : Element
    {
        internal PageLinkElement(Page page) : base(page.Name)
        {
            LinkedPage = page;
        }

        public Page LinkedPage { get; }

        public override string ToString() => ElementName + " >";
    }

    public class FunctionElement : Element
    {
        private readonly Action callback;

        internal FunctionElement(string name, Action callback) : base(name)
        {
            this.callback = callback;
        }

        public void Press() => callback();
    }

    public class BoolElement : Element
    {
        private readonly Action<bool> callback;

        internal BoolElement(string name, bool value, Action<bool> callback) : base(name)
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

        internal FloatElement(string name, float value, float minValue, float maxValue, Action<float> callback) : base(name)
        {
            Value = value;
            MinValue = minValue;
            MaxValue = maxValue;
            this.callback = callback;
        }

        public float Value { get; private set; }
        public float MinValue { get; }
        public float MaxValue { get; }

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

        internal EnumElement(string name, Enum value, Action<Enum> callback) : base(name)
        {
            Value = value;
            this.callback = callback;
        }

        public Enum Value { get; private set; }

        public void Set(Enum value)
        {
            Value = value;
            callback(value);
        }

        public override string ToString() => ElementName + ": " + Value;
    }
}
