// Stands in for BoneLib: the player's rig and BoneMenu's pages, whose elements the host shows and presses as a player does.
using UnityEngine;
using RigManager = Il2CppSLZ.Marrow.RigManager;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager RigManager;
    }
}

namespace BoneLib.BoneMenu
{
    public class Page
    {
        public static Page Root;
        public string Name;
        public readonly List<Page> Pages = new();
        public readonly List<Element> Elements = new();

        public Page CreatePage(string name, Color color, int maxElements, bool createLink)
        {
            var page = new Page { Name = name };
            Pages.Add(page);
            return page;
        }

        public Element CreateBool(string name, Color color, bool startValue, Action<bool> callback) =>
            Add(name, startValue, (element, step) => callback((bool)(element.Value = !(bool)element.Value)));

        public Element CreateFloat(string name, Color color, float startValue, float increment, float minValue, float maxValue, Action<float> callback) =>
            Add(name, startValue, (element, step) =>
                callback((float)(element.Value = Math.Clamp((float)element.Value + step * increment, minValue, maxValue))));

        public Element CreateFunction(string name, Color color, Action callback) =>
            Add(name, null, (element, step) => callback());

        private Element Add(string name, object value, Action<Element, int> press)
        {
            var element = new Element { Name = name, Value = value, OnPress = press };
            Elements.Add(element);
            return element;
        }
    }

    public class Element
    {
        public string Name;
        public object Value;
        internal Action<Element, int> OnPress;

        // A toggle flips, a function runs, a float steps by its increment (step +1 or -1).
        public void Press(int step) => OnPress(this, step);
    }
}
