// Stand-in for BoneLib's in-game menu, BoneMenu: it keeps its pages and elements so that the host can
// list, change and press them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu;

public sealed class Page
{
    public static Page Root { get; } = new("Root", Color.white);

    // Host: what the page holds.
    public readonly string Name;
    public readonly Color Color;
    public readonly List<Page> Pages = new();
    public readonly List<Element> Elements = new();

    private Page(string name, Color color)
    {
        Name = name;
        Color = color;
    }

    public Page CreatePage(string name, Color color)
    {
        var page = new Page(name, color);
        Pages.Add(page);
        return page;
    }

    public Element CreateBool(string name, Color color, bool value, Action<bool> callback) =>
        Add(new Element(name, color, value, 0f, 0f, 0f, callback));

    public Element CreateFloat(string name, Color color, float value, float increment, float min, float max,
        Action<float> callback) =>
        Add(new Element(name, color, value, increment, min, max, callback));

    public Element CreateFunction(string name, Color color, Action callback) =>
        Add(new Element(name, color, null, 0f, 0f, 0f, callback));

    private Element Add(Element element)
    {
        Elements.Add(element);
        return element;
    }
}

// A menu element: Value is a bool, a float, or null for a function.
public sealed record Element(string Name, Color Color, object Value, float Increment, float Min, float Max, Delegate Callback)
{
    public object Value { get; set; } = Value;
}
