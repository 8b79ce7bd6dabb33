/*
 * Runs as a long-lived process that answers line-based requests on standard input: "CUR" returns
 * the cursor position, and "POINT x y" returns a JSON description of the smallest UI element under
 * that screen point. Main reads lines until stdin closes and passes each point to one ElementQuery
 * instance, whose fields keep the descendant list of the last queried window between calls.
 * QueryAt finds the element with UI Automation, either by scanning cached descendant rectangles or
 * by walking down the control view from the element that was hit. It then asks MsaaQuery for the
 * MSAA object at the same point and uses that object instead when it belongs to the same top-level
 * window and covers a smaller area. MsaaQuery writes its result as a small JSON string, and
 * ElementQuery parses it back with regular expressions.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Automation;

namespace WelvoVel;

/// <summary>
/// WELVOVEL 外部 UIA 驱动（长驻进程），通过 stdin/stdout 逐行通信。
///
/// 协议：
///   CUR              → "CUR|<x>|<y>"
///   POINT <x> <y>    → "ELEM|{json}" 或 "ELEM|"
///   stdin 关闭       → 结束
/// ELEM 先用 UIA（AutomationElement.FromPoint + 窗口后代缓存）定位最小的包含元素；
/// 若同一窗口下 MSAA（AccessibleObjectFromPoint）给出面积更小的节点，则改用 MSAA 结果。
/// </summary>
internal static class Program
{
    private static int Main()
    {
        // Passing false means no byte order mark is written, so the first reply line does not
        // start with a BOM.
        try { Console.OutputEncoding = new System.Text.UTF8Encoding(false); } catch { }
        // 高 DPI：按物理屏幕像素坐标工作
        try { ZalnetixNative.SetProcessDpiAwareness(2); } catch { /* ignore */ }
        // 预先初始化 UIA
        try { _ = AutomationElement.RootElement; } catch { }

        // One instance serves the whole session, so its per-window descendant caches carry over
        // from one POINT request to the next.
        var query = new ElementQuery();
        string? line;
        // ReadLine returns null once stdin is closed, which ends the loop and the process with
        // exit code 0.
        while ((line = Console.In.ReadLine()) != null)
        {
            // Trimming accepts CRLF line endings and stray padding, and blank lines get no reply.
            line = line.Trim();
            if (line.Length == 0) continue;

            if (line == "CUR")
            {
                try
                {
                    // The position is in screen coordinates; on any failure the reply is
                    // "CUR|0|0", so each CUR still gets exactly one line back.
                    var pt = System.Windows.Forms.Cursor.Position;
                    Console.WriteLine("CUR|" + pt.X + "|" + pt.Y);
                }
                catch { Console.WriteLine("CUR|0|0"); }
            }
            else if (line.StartsWith("POINT ", StringComparison.Ordinal))
            {
                // The split is on single spaces, so "POINT 10  20" yields an empty third part,
                // fails to parse and is answered with "ELEM|"; extra tokens after y are ignored.
                var parts = line.Split(' ');
                string payload;
                if (parts.Length < 3 ||
                    !int.TryParse(parts[1], out var px) || !int.TryParse(parts[2], out var py))
                {
                    Console.WriteLine("ELEM|");
                    continue;
                }
                try
                {
                    // A null result, or an exception, becomes an empty payload, so "ELEM|" covers
                    // both "nothing found" and "query failed".
                    payload = query.QueryAt(px, py) ?? "";
                }
                catch
                {
                    payload = "";
                }
                Console.WriteLine("ELEM|" + payload);
            }
        }
        return 0;
    }
}

/// <summary>MSAA AccessibleObjectFromPoint 查询。</summary>
internal class MsaaQuery
{
    /// <summary>
    /// Sequential layout matches the native POINT struct, which AccessibleObjectFromPoint takes by
    /// value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PT { public int X, Y; }

    /// <summary>
    /// The HRESULT is not checked; AtPoint relies on the returned interface being null on failure.
    /// </summary>
    [DllImport("oleacc.dll")]
    private static extern int AccessibleObjectFromPoint(
        PT pt, [MarshalAs(UnmanagedType.Interface)] out Accessibility.IAccessible acc, [MarshalAs(UnmanagedType.Struct)] out object child);

    [DllImport("oleacc.dll")]
    private static extern int WindowFromAccessibleObject(
        Accessibility.IAccessible pacc, out IntPtr phwnd);

    /// <summary>
    /// Flag 2 is GA_ROOT, so the handle is lifted to the top-level window, which is the form
    /// ElementQuery compares against.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr h, uint f);

    private static string JsonStr(string? s)
    {
        if (s == null) return "\"\"";
        var sb = new System.Text.StringBuilder();
        sb.Append('"');
        foreach (var c in s)
        {
            if (c == '"') sb.Append("\\\"");
            else if (c == '\\') sb.Append("\\\\");
            else if (c < ' ' || c > '~') sb.Append("\\u").Append(((int)c).ToString("x4"));
            else sb.Append(c);
        }
        sb.Append('"');
        return sb.ToString();
    }

    /// <summary>
    /// Returns null when no object is found, when the location call throws, or when the size is
    /// zero; a missing name or role falls back to "" and -1.
    /// </summary>
    public static string? AtPoint(int x, int y)
    {
        var pt = new PT { X = x, Y = y };
        Accessibility.IAccessible? acc = null;
        object? child = null;
        try { AccessibleObjectFromPoint(pt, out acc, out child); } catch { return null; }
        if (acc == null) return null;

        string name = "";
        // The child id from the hit test is passed so that a simple element addressed by child id
        // is described instead of its parent object.
        try { name = acc.get_accName(child) ?? ""; } catch { }
        int role = -1;
        try { role = Convert.ToInt32(acc.get_accRole(child)); } catch { }
        int rX = 0, rY = 0, rW = 0, rH = 0;
        try { acc.accLocation(out rX, out rY, out rW, out rH, child); } catch { return null; }
        // A zero-sized node is rejected here, so the smaller-area test in QueryAt never picks a
        // degenerate MSAA node.
        if (rW <= 0 || rH <= 0) return null;

        IntPtr hwnd = IntPtr.Zero;
        // If no window can be resolved, hwnd stays zero and is written as "0", which can never
        // equal a non-empty UIA handle string on the caller's side.
        try { WindowFromAccessibleObject(acc, out hwnd); if (hwnd != IntPtr.Zero) hwnd = GetAncestor(hwnd, 2); } catch { }

        // The hwnd is written as a quoted decimal string so that QueryAt can compare it as text
        // with the UIA NativeWindowHandle value.
        return "{" +
            "\"name\":" + JsonStr(name) + "," +
            "\"role\":" + role + "," +
            "\"rect\":{\"x\":" + rX + ",\"y\":" + rY + ",\"w\":" + rW + ",\"h\":" + rH + "}," +
            "\"hwnd\":\"" + hwnd.ToInt64() + "\"" +
        "}";
    }
}

internal class ElementQuery
{
    /// <summary>
    /// Descendants of the last queried window, together with its key and tick count; they are
    /// reused only for the same key within 700 ms.
    /// </summary>
    private AutomationElementCollection? _mapCache;
    private string _mapCacheKey = "";
    private int _mapCacheTime;
    /// <summary>
    /// Key and tick count of a window found to have more than 5000 descendants; for 10 s after
    /// that, the descendant scan is skipped and the tree walk is used.
    /// </summary>
    private string _mapBigKey = "";
    private int _mapBigTime;

    private static AutomationProperty PName => AutomationElement.NameProperty;
    private static AutomationProperty PCt => AutomationElement.ControlTypeProperty;
    private static AutomationProperty PHwnd => AutomationElement.NativeWindowHandleProperty;
    private static AutomationProperty PRect => AutomationElement.BoundingRectangleProperty;
    private static AutomationProperty PPid => AutomationElement.ProcessIdProperty;
    private static AutomationProperty PAid => AutomationElement.AutomationIdProperty;
    private static AutomationProperty PCls => AutomationElement.ClassNameProperty;

    public string? QueryAt(int x, int y)
    {
        var point = new System.Windows.Point(x, y);
        // FromPoint yields the UIA hit element; if there is none, the reply payload is empty.
        var found = AutomationElement.FromPoint(point);
        if (found == null) return null;

        var walker = TreeWalker.ControlViewWalker;

        AutomationElement? window = null;
        var cur = found;
        int guard = 0;
        // Climbs the control view to the nearest Window, at most 50 steps; if none is found, the
        // hit element itself becomes the root for the descendant search.
        while (cur != null && guard < 50)
        {
            guard++;
            ControlType? ctype = null;
            try { ctype = cur.GetCurrentPropertyValue(PCt) as ControlType; }
            catch { break; }

            if (ctype != null && ctype.ProgrammaticName == "ControlType.Window")
            {
                window = cur;
                break;
            }
            try { cur = walker.GetParent(cur); }
            catch { break; }
        }
        if (window == null) window = found;

        // The key is the native handle in decimal; when it is 0 or unreadable it falls back to
        // "pid<id>" and then to "x", so handle-less windows of one process share a cache entry.
        string windowKey = "";
        try { windowKey = window.GetCurrentPropertyValue(PHwnd) + ""; } catch { }
        if (windowKey == "" || windowKey == "0")
        {
            try { windowKey = "pid" + window.GetCurrentPropertyValue(PPid); }
            catch { windowKey = "x"; }
        }
        int now = Environment.TickCount;
        AutomationElementCollection? all = null;
        // The tick difference must lie in [0, 10000); for example, a window marked big at tick
        // 1000 and queried again at 8000 gives 7000, so the scan is skipped.
        bool useBigCache = _mapBigKey == windowKey && now - _mapBigTime >= 0 && now - _mapBigTime < 10000;

        if (!useBigCache)
        {
            if (_mapCache != null && _mapCacheKey == windowKey && now - _mapCacheTime >= 0 && now - _mapCacheTime < 700)
            {
                all = _mapCache;
            }
            else
            {
                try
                {
                    // The bounding rectangle and IsControlElement are fetched together with
                    // FindAll, so the scan below can read them with GetCachedPropertyValue.
                    var cr = new CacheRequest();
                    cr.Add(AutomationElement.BoundingRectangleProperty);
                    cr.Add(AutomationElement.IsControlElementProperty);
                    using (cr.Activate())
                    {
                        all = window.FindAll(TreeScope.Descendants, Condition.TrueCondition);
                    }
                    // A window with more than 5000 descendants is marked big, and its list is
                    // dropped so that it is neither scanned nor stored.
                    if (all != null && all.Count > 5000)
                    {
                        _mapBigKey = windowKey;
                        _mapBigTime = now;
                        all = null;
                    }
                }
                catch { all = null; }
                // A null result is stored as well, but the reuse test requires a non-null cache,
                // so the next call fetches again.
                _mapCache = all;
                _mapCacheKey = windowKey;
                _mapCacheTime = now;
            }
        }

        AutomationElement? cached = null;
        double cachedArea = double.MaxValue;
        // Keeps the smallest-area control element whose rectangle contains the point, edges
        // included; for a 100x40 and a 20x20 rectangle that both contain it, the 400 area wins,
        // and on a tie the first one found stays.
        if (all != null)
        {
            int count = all.Count;
            for (int i = 0; i < count; i++)
            {
                try
                {
                    var e = all[i];
                    // Elements outside the control view are skipped, which matches the
                    // ControlViewWalker used elsewhere.
                    var isCtrl = e.GetCachedPropertyValue(AutomationElement.IsControlElementProperty) as bool?;
                    if (isCtrl != true) continue;
                    var r = (System.Windows.Rect)e.GetCachedPropertyValue(PRect);
                    if (r.Width <= 0 || r.Height <= 0) continue;
                    if (point.X >= r.X && point.X <= r.X + r.Width
                        && point.Y >= r.Y && point.Y <= r.Y + r.Height)
                    {
                        double area = r.Width * r.Height;
                        if (area < cachedArea)
                        {
                            cachedArea = area;
                            cached = e;
                        }
                    }
                }
                catch { }
            }
        }

        AutomationElement? best;
        if (cached != null)
        {
            best = cached;
        }
        else
        {
            // When no cached candidate exists, the code descends from the hit element, at each
            // level taking the smallest child that contains the point, and stops when none does or
            // after 60 levels.
            best = found;
            int depth = 0;
            while (depth < 60)
            {
                depth++;
                AutomationElement? child = null;
                try { child = walker.GetFirstChild(best); }
                catch { break; }

                AutomationElement? nextBest = null;
                var nextBestRect = System.Windows.Rect.Empty;
                while (child != null)
                {
                    System.Windows.Rect cr;
                    try { cr = (System.Windows.Rect)child.GetCurrentPropertyValue(PRect); }
                    catch { cr = System.Windows.Rect.Empty; }

                    if (cr.Width > 0 && cr.Height > 0
                        && point.X >= cr.X && point.X <= cr.X + cr.Width
                        && point.Y >= cr.Y && point.Y <= cr.Y + cr.Height)
                    {
                        if (nextBest == null || (cr.Width * cr.Height) < (nextBestRect.Width * nextBestRect.Height))
                        {
                            nextBest = child;
                            nextBestRect = cr;
                        }
                    }

                    try { child = walker.GetNextSibling(child); }
                    catch { break; }
                }
                if (nextBest == null) break;
                best = nextBest;
            }
        }

        string elName = "";
        // Each property is read on its own inside try, and concatenating with "" turns a null
        // value into an empty string.
        try { elName = best.GetCurrentPropertyValue(PName) + ""; } catch { }
        string elType = "";
        try
        {
            var ct = best.GetCurrentPropertyValue(PCt) as ControlType;
            if (ct != null) elType = ct.ProgrammaticName;
        }
        catch { }
        string elHwnd = "";
        try { elHwnd = best.GetCurrentPropertyValue(PHwnd) + ""; } catch { }
        int elPid = 0;
        try { elPid = (int)best.GetCurrentPropertyValue(PPid); } catch { }
        var elRect = System.Windows.Rect.Empty;
        try { elRect = (System.Windows.Rect)best.GetCurrentPropertyValue(PRect); } catch { }
        string elAid = "";
        try { elAid = best.GetCurrentPropertyValue(PAid) + ""; } catch { }
        string elCls = "";
        try { elCls = best.GetCurrentPropertyValue(PCls) + ""; } catch { }

        // The path runs from best up to the nearest Window, both included, and is then reversed to
        // be root-first, for example
        // ["ControlType.Window","ControlType.Pane","ControlType.Button"]; elements whose type
        // cannot be read are left out.
        var pathParts = new System.Collections.Generic.List<string>();
        {
            var w = best;
            int g = 0;
            string winName = "", winHwnd = "";
            System.Windows.Rect winRect = System.Windows.Rect.Empty;
            bool winFound = false;
            while (w != null && g < 50)
            {
                g++;
                ControlType? ct = null;
                try { ct = w.GetCurrentPropertyValue(PCt) as ControlType; } catch { }
                if (ct != null) pathParts.Add(ct.ProgrammaticName);
                if (ct != null && ct.ProgrammaticName == "ControlType.Window")
                {
                    try { winName = w.GetCurrentPropertyValue(PName) + ""; } catch { }
                    try { winHwnd = w.GetCurrentPropertyValue(PHwnd) + ""; } catch { }
                    // winFound is set only after the rectangle is read, and it alone decides
                    // whether windowRect is emitted; the window title and handle stay "" if no
                    // Window ancestor is reached.
                    try { winRect = (System.Windows.Rect)w.GetCurrentPropertyValue(PRect); winFound = true; } catch { }
                    break;
                }
                try { w = walker.GetParent(w); } catch { break; }
            }
            pathParts.Reverse();

            // MSAA 备用：纯自绘控件 UIA 只返回父级，MSAA 可返回更精确的节点。
            // 若 MSAA 节点属于同一顶层窗口且面积更小则采纳，路径改为 ["ControlType.Window", "MSAA.<role>"]。
            var via = "uia";
            try
            {
                var msaaJson = MsaaQuery.AtPoint(x, y);
                if (!string.IsNullOrEmpty(msaaJson))
                {
                    var ms = ParseSimpleJson(msaaJson);
                    if (ms != null && ms.ContainsKey("rect.w") && double.Parse(ms["rect.w"]) > 0)
                    {
                        var uiaWinHwnd = "";
                        // This uses the window found at the start of QueryAt, which may be the hit
                        // element itself; the test below requires a non-empty exact string match
                        // with the MSAA root handle.
                        try { uiaWinHwnd = window.GetCurrentPropertyValue(PHwnd) + ""; } catch { }
                        // When the UIA result came from the tree walk, its own rectangle gives the
                        // area; an empty rectangle counts as unbounded.
                        double uiaArea = cached != null ? cachedArea : elRect.IsEmpty ? double.MaxValue : elRect.Width * elRect.Height;
                        double msArea = double.Parse(ms["rect.w"]) * double.Parse(ms["rect.h"]);
                        // Example: the UIA area is 4000, and a 24x16 MSAA node in the same window
                        // gives 384, so the MSAA node is adopted.
                        if (ms.ContainsKey("hwnd") && ms["hwnd"] == uiaWinHwnd && uiaWinHwnd != "" && msArea < uiaArea)
                        {
                            // Maps numeric MSAA roles to lowercase names; a role not in the map
                            // keeps its number, so an unread role appears as "MSAA.-1".
                            var roleMap = new System.Collections.Generic.Dictionary<string, string>
                            {
                                {"1","titlebar"},{"9","window"},{"10","client"},{"11","menupopup"},
                                {"12","menuitem"},{"13","tooltip"},{"15","document"},{"16","pane"},
                                {"20","grouping"},{"22","toolbar"},{"27","column"},{"28","row"},
                                {"29","cell"},{"33","list"},{"34","listitem"},{"35","outline"},
                                {"36","outlineitem"},{"38","propertypage"},{"42","text"},
                                {"43","pushbutton"},{"46","combobox"},{"48","progressbar"}
                            };
                            var role = ms.ContainsKey("role") ? ms["role"] : "-1";
                            if (roleMap.ContainsKey(role)) role = roleMap[role];
                            elName = ms.ContainsKey("name") ? ms["name"] : "";
                            elType = "MSAA." + role;
                            elRect = new System.Windows.Rect(
                                double.Parse(ms["rect.x"]), double.Parse(ms["rect.y"]),
                                double.Parse(ms["rect.w"]), double.Parse(ms["rect.h"]));
                            pathParts = new System.Collections.Generic.List<string> { "ControlType.Window", "MSAA." + role };
                            // The MSAA node supplies no handle, automation id or class, so these
                            // are cleared; the process id and window fields still come from the
                            // UIA result.
                            elHwnd = ""; elAid = ""; elCls = "";
                            via = "msaa";
                        }
                    }
                }
            }
            catch { }

            var sb = new System.Text.StringBuilder();
            sb.Append("{");
            sb.Append("\"name\":").Append(JStr(elName));
            sb.Append(",\"controlType\":").Append(JStr(elType));
            sb.Append(",\"processId\":").Append(elPid);
            sb.Append(",\"hwnd\":").Append(JStr(elHwnd));
            sb.Append(",\"automationId\":").Append(JStr(elAid));
            sb.Append(",\"className\":").Append(JStr(elCls));
            sb.Append(",\"windowTitle\":").Append(JStr(winName));
            sb.Append(",\"windowHwnd\":").Append(JStr(winHwnd));
            sb.Append(",\"path\":[");
            for (int pi = 0; pi < pathParts.Count; pi++)
            {
                if (pi > 0) sb.Append(',');
                sb.Append(JStr(pathParts[pi]));
            }
            sb.Append("]");
            // Rectangle values are cast to int, which drops any fractional part.
            sb.Append(",\"rect\":{\"x\":").Append((int)elRect.X).Append(",\"y\":").Append((int)elRect.Y)
              .Append(",\"w\":").Append((int)elRect.Width).Append(",\"h\":").Append((int)elRect.Height).Append("}");
            // via reports whether the reported element came from "uia" or "msaa".
            sb.Append(",\"via\":").Append(JStr(via));
            if (winFound)
            {
                sb.Append(",\"windowRect\":{\"x\":").Append((int)winRect.X).Append(",\"y\":").Append((int)winRect.Y)
                  .Append(",\"w\":").Append((int)winRect.Width).Append(",\"h\":").Append((int)winRect.Height).Append("}");
            }
            sb.Append("}");
            return sb.ToString();
        }
    }

    /// <summary>
    /// Uses the same escaping as MsaaQuery.JsonStr and turns null into "".
    /// </summary>
    private static string JStr(string? s)
    {
        if (s == null) s = "";
        var sb = new System.Text.StringBuilder();
        sb.Append('"');
        foreach (var c in s)
        {
            if (c == '"') sb.Append("\\\"");
            else if (c == '\\') sb.Append("\\\\");
            else if (c < ' ' || c > '~') sb.Append("\\u").Append(((int)c).ToString("x4"));
            else sb.Append(c);
        }
        sb.Append('"');
        return sb.ToString();
    }

    /// <summary>
    /// Pulls out only the fields that MsaaQuery.AtPoint writes, under flat keys such as "rect.w";
    /// it returns null if nothing matches or a regex call throws.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, string>? ParseSimpleJson(string json)
    {
        var d = new System.Collections.Generic.Dictionary<string, string>();
        try
        {
            // The name pattern allows escaped characters, so an escaped quote inside a name does
            // not end the match early.
            var m = System.Text.RegularExpressions.Regex.Match(json, "\"name\":(\"(?:[^\"\\\\]|\\\\.)*\")");
            if (m.Success) d["name"] = Unquote(m.Groups[1].Value);
            m = System.Text.RegularExpressions.Regex.Match(json, "\"role\":(-?\\d+)");
            if (m.Success) d["role"] = m.Groups[1].Value;
            foreach (var f in new[] { "x", "y", "w", "h" })
            {
                // [^}]* keeps each coordinate match inside the rect object, so a later field of
                // the same name elsewhere is not picked up.
                m = System.Text.RegularExpressions.Regex.Match(json, "\"rect\":\\{[^}]*\"" + f + "\":(-?\\d+)");
                if (m.Success) d["rect." + f] = m.Groups[1].Value;
            }
            m = System.Text.RegularExpressions.Regex.Match(json, "\"hwnd\":\"(-?\\d+)\"");
            if (m.Success) d["hwnd"] = m.Groups[1].Value;
            if (d.Count == 0) return null;
            return d;
        }
        catch { return null; }
    }

    private static string Unquote(string s)
    {
        if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"') s = s.Substring(1, s.Length - 2);
        return System.Text.RegularExpressions.Regex.Replace(s, "\\\\(u[0-9a-fA-F]{4}|.)", m =>
            m.Groups[1].Value.Length == 5
                ? ((char)Convert.ToInt32(m.Groups[1].Value.Substring(1), 16)).ToString()
                : m.Groups[1].Value);
    }
}

/// <summary>
/// Binds the shcore DPI-awareness call; Main ignores its HRESULT and any exception it throws.
/// </summary>
internal static class ZalnetixNative
{
    [DllImport("shcore.dll")]
    public static extern int SetProcessDpiAwareness(int v);
}
