#!/usr/bin/env python3
"""Writes, for each XAML file with x:Class under SRC, the C# that the WinUI XAML compiler would
generate in its first pass (a field per x:Name, an InitializeComponent method) plus a nameof() of
each event handler the markup names, so that a plain C# compile can check the code-behind where the
XAML compiler cannot run. Usage: xamlstub.py SRC OUT [EXCLUDED.xaml ...] (paths relative to SRC)"""
import os, re, sys
import xml.etree.ElementTree as ET

X = "http://schemas.microsoft.com/winfx/2006/xaml"
PRES = "http://schemas.microsoft.com/winfx/2006/xaml/presentation"
NS = {  # default-namespace elements that do not live in Microsoft.UI.Xaml.Controls
    "Microsoft.UI.Xaml.Shapes": "Path Rectangle Ellipse Line Polygon Polyline",
    "Microsoft.UI.Xaml.Documents": "Run Span Bold Italic Underline Hyperlink LineBreak Paragraph",
    "Microsoft.UI.Xaml.Media": "TranslateTransform ScaleTransform RotateTransform CompositeTransform "
                               "TransformGroup SolidColorBrush LinearGradientBrush GradientStop "
                               "RectangleGeometry PathGeometry",
    "Microsoft.UI.Xaml.Media.Animation": "Storyboard DoubleAnimation ColorAnimation",
    "Microsoft.UI.Xaml.Controls.Primitives": "Popup Thumb ScrollBar RepeatButton ToggleButton",
    "Microsoft.UI.Xaml.Input": "KeyboardAccelerator",
    "Microsoft.UI.Xaml": "ResourceDictionary",
}
TYPE_NS = {t: ns for ns, names in NS.items() for t in names.split()}
TEMPLATES = {"DataTemplate", "ControlTemplate", "ItemsPanelTemplate", "Style", "Setter", "ResourceDictionary"}
NAME = re.compile(r"[A-Za-z_][A-Za-z0-9_]*$")


def clr_type(tag):
    ns, local = tag[1:].split("}") if tag.startswith("{") else ("", tag)
    if ns.startswith("using:"):
        return "global::" + ns[6:] + "." + local
    return "global::" + TYPE_NS.get(local, "Microsoft.UI.Xaml.Controls") + "." + local


def handlers_of(el):
    """Attribute values that name a method: plain identifiers on event-like attributes."""
    for key, value in el.attrib.items():
        if "{" in key or "." in key or not NAME.match(value) or value in ("True", "False"):
            continue
        if re.search(r"(Click|Changed|Changing|Loaded|Unloaded|Opened|Closed|Closing|Tapped|Pressed|"
                     r"Released|Moved|Entered|Exited|Down|Up|Over|Drop|Invoked|Checked|Focus|Toggled|"
                     r"Requested|Submitted|Chosen|Started|Completed|Delta|Scroll|Canceled|Lost)$", key):
            yield value


def stub(path, src):
    root = ET.parse(path).getroot()
    cls = root.get("{%s}Class" % X)
    if not cls:
        return None
    fields, handlers = [], set()

    def walk(el, in_template):
        local = el.tag.split("}")[-1]
        inside = in_template or ("." not in local and local in TEMPLATES)
        if not inside:
            name = el.get("{%s}Name" % X) or el.get("Name")
            if name and el is not root and "." not in local:
                fields.append((clr_type(el.tag), name))
            handlers.update(handlers_of(el))
        for child in el:
            walk(child, inside)

    walk(root, False)
    ns, _, name = cls.rpartition(".")
    body = ["// Generated from %s for the compile check; the XAML compiler makes the real one." % os.path.relpath(path, src),
            "namespace %s" % ns, "{", "    partial class %s" % name, "    {"]
    body += ["        internal %s %s = null!;" % f for f in fields]
    body.append("        public void InitializeComponent() { }")
    checks = " ".join("_ = nameof(%s);" % h for h in sorted(handlers))
    body.append("        private void CheckXamlHandlers() { %s }" % checks)
    body += ["    }", "}", ""]
    return cls, "\n".join(body)


def main(src, out, excluded):
    os.makedirs(out, exist_ok=True)
    for old in os.listdir(out):
        os.remove(os.path.join(out, old))
    excluded = {os.path.normpath(e.replace("\\", "/")) for e in excluded}
    for folder, _, files in os.walk(src):
        for f in sorted(files):
            if f.endswith(".xaml") and os.path.relpath(os.path.join(folder, f), src) not in excluded:
                path = os.path.join(folder, f)
                result = stub(path, src)
                if result:
                    cls, text = result
                    with open(os.path.join(out, f[:-5] + ".g.cs"), "w") as fh:
                        fh.write(text)


if __name__ == "__main__":
    main(sys.argv[1], sys.argv[2], sys.argv[3:])
