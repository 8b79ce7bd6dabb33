// Stand-in for Windows UI Automation (UIAutomationClient, UIAutomationTypes), which this host lacks:
// only the members src/Program.cs calls. The desktop is read from the XML file named by the
// environment variable UIA_DESKTOP. Each XML element is one UI element: its tag is the control type,
// its attributes Name, AutomationId, ClassName, Hwnd, Pid (inherited), Rect="x,y,w,h" and
// Control="false" (not a control element) are its properties; the document's root is the desktop.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace System.Windows.Automation;

public enum TreeScope { Descendants = 4 }

public class Condition
{
    public static readonly Condition TrueCondition = new();
}

public class ControlType
{
    internal ControlType(string programmaticName) { ProgrammaticName = programmaticName; }
    public string ProgrammaticName { get; }
}

public class AutomationProperty
{
    internal readonly Func<XmlElement, object> Read;
    internal AutomationProperty(Func<XmlElement, object> read) { Read = read; }
}

public class AutomationElement
{
    public static readonly AutomationProperty NameProperty = new(e => e.GetAttribute("Name"));
    public static readonly AutomationProperty AutomationIdProperty = new(e => e.GetAttribute("AutomationId"));
    public static readonly AutomationProperty ClassNameProperty = new(e => e.GetAttribute("ClassName"));
    public static readonly AutomationProperty ControlTypeProperty = new(e => new ControlType("ControlType." + e.LocalName));
    public static readonly AutomationProperty NativeWindowHandleProperty = new(e => Hwnd(e));
    public static readonly AutomationProperty BoundingRectangleProperty = new(e => Bounds(e));
    public static readonly AutomationProperty IsControlElementProperty = new(e => IsControl(e));
    public static readonly AutomationProperty ProcessIdProperty = new(e =>
    {
        for (var a = e; a != null; a = a.ParentNode as XmlElement)
            if (a.HasAttribute("Pid")) return int.Parse(a.GetAttribute("Pid"), CultureInfo.InvariantCulture);
        return 0;
    });

    private static AutomationElement? root;
    internal readonly XmlElement Node;
    private readonly Dictionary<AutomationProperty, object>? cached;

    internal AutomationElement(XmlElement node, Dictionary<AutomationProperty, object>? cached = null)
    {
        Node = node;
        this.cached = cached;
    }

    public static AutomationElement RootElement => root ??= Load();

    private static AutomationElement Load()
    {
        var doc = new XmlDocument();
        doc.Load(Environment.GetEnvironmentVariable("UIA_DESKTOP"));
        return new AutomationElement(doc.DocumentElement);
    }

    /// <summary>Steps into the first (topmost) child containing the point, down to the deepest, and
    /// answers the last element on the way with a native window handle, as Windows resolves a point
    /// to its window first.</summary>
    public static AutomationElement FromPoint(Point pt)
    {
        XmlElement? e = RootElement.Node, hit = e;
        while ((e = e.ChildNodes.OfType<XmlElement>().FirstOrDefault(c => Bounds(c).Contains(pt))) != null)
            if (Hwnd(e) != 0) hit = e;
        return new AutomationElement(hit);
    }

    public object GetCurrentPropertyValue(AutomationProperty property) => property.Read(Node);

    public object GetCachedPropertyValue(AutomationProperty property) =>
        cached != null && cached.TryGetValue(property, out var value)
            ? value
            : throw new InvalidOperationException("The property was not in the cache request.");

    /// <summary>Every descendant in document order, each carrying the properties of the active
    /// cache request.</summary>
    public AutomationElementCollection FindAll(TreeScope scope, Condition condition)
    {
        var request = CacheRequest.Current;
        var found = new List<AutomationElement>();
        foreach (XmlElement d in Node.GetElementsByTagName("*"))
            found.Add(new AutomationElement(d, request?.Properties.ToDictionary(p => p, p => p.Read(d))));
        return new AutomationElementCollection(found);
    }

    internal static bool IsControl(XmlElement e) => e.GetAttribute("Control") != "false";

    private static int Hwnd(XmlElement e) =>
        e.HasAttribute("Hwnd") ? int.Parse(e.GetAttribute("Hwnd"), CultureInfo.InvariantCulture) : 0;

    private static Rect Bounds(XmlElement e)
    {
        if (!e.HasAttribute("Rect")) return Rect.Empty;
        var v = e.GetAttribute("Rect").Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        return new Rect(v[0], v[1], v[2], v[3]);
    }
}

public class AutomationElementCollection
{
    private readonly List<AutomationElement> items;
    internal AutomationElementCollection(List<AutomationElement> items) { this.items = items; }
    public int Count => items.Count;
    public AutomationElement this[int index] => items[index];
}

public class CacheRequest
{
    [ThreadStatic] internal static CacheRequest? Current;
    internal readonly List<AutomationProperty> Properties = new();

    public void Add(AutomationProperty property) => Properties.Add(property);

    /// <summary>Makes this request the active one until the result is disposed.</summary>
    public IDisposable Activate()
    {
        var restore = new Restore(Current);
        Current = this;
        return restore;
    }

    private sealed class Restore : IDisposable
    {
        private readonly CacheRequest? previous;
        internal Restore(CacheRequest? previous) { this.previous = previous; }
        public void Dispose() => Current = previous;
    }
}

/// <summary>The control view: elements with Control="false" are skipped, their children standing
/// in their place; the desktop is always in it.</summary>
public class TreeWalker
{
    public static readonly TreeWalker ControlViewWalker = new();

    public AutomationElement? GetParent(AutomationElement element)
    {
        for (var p = element.Node.ParentNode as XmlElement; p != null; p = p.ParentNode as XmlElement)
            if (InView(p)) return new AutomationElement(p);
        return null;
    }

    public AutomationElement? GetFirstChild(AutomationElement element) => Wrap(FirstFrom(element.Node.FirstChild));

    public AutomationElement? GetNextSibling(AutomationElement element)
    {
        // Past the last sibling inside a skipped parent, the parent's own next siblings follow.
        for (var n = element.Node; n.ParentNode is XmlElement parent; n = parent)
        {
            var next = FirstFrom(n.NextSibling);
            if (next != null || InView(parent)) return Wrap(next);
        }
        return null;
    }

    private static bool InView(XmlElement e) => AutomationElement.IsControl(e) || e == e.OwnerDocument.DocumentElement;

    private static AutomationElement? Wrap(XmlElement? e) => e == null ? null : new AutomationElement(e);

    // The first element in view from this node on among its siblings, looking inside skipped ones.
    private static XmlElement? FirstFrom(XmlNode? node)
    {
        for (; node != null; node = node.NextSibling)
        {
            if (node is not XmlElement e) continue;
            var found = InView(e) ? e : FirstFrom(e.FirstChild);
            if (found != null) return found;
        }
        return null;
    }
}
