// The launcher of the Android stand-in: finds the widget a command names, by number or by text.
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalriRa.Launcher
{
    internal static class Targets
    {
        /// <summary>
        /// "#7": the widget numbered 7 in the last print. "text": the first widget for the command
        /// whose own text is it, else whose own text contains it (a row: any text in the row), else
        /// the first such widget in the smallest container around a label that contains it.
        /// "outer > inner": inner in the smallest row or container whose text contains outer.
        /// </summary>
        public static Node Find(Screen screen, Screen lastPrinted, string target, Acts acts)
        {
            target = target.Trim();
            if (target.StartsWith("#") && int.TryParse(target.Substring(1), out var number))
            {
                var node = lastPrinted?.Numbered.ElementAtOrDefault(number - 1);
                return node != null && (node.Acts & acts) != 0 ? node : null;
            }
            var parts = target.Split(" > ", 2);
            if (parts.Length == 1)
            {
                return FindIn(screen.Root, target, acts);
            }
            var scopes = screen.Root.Descendants().Where(x => x.IsContainer && Contains(x.AllText, parts[0]) && FindIn(x, parts[1], acts) != null);
            var scope = Smallest(scopes);
            return scope == null ? null : FindIn(scope, parts[1], acts);
        }

        private static Node FindIn(Node scope, string text, Acts acts)
        {
            var nodes = new[] { scope }.Concat(scope.Descendants()).ToList();
            var hits = nodes.Where(x => (x.Acts & acts) != 0 && Contains(x.IsRow ? x.AllText : x.Text, text)).ToList();
            var hit = Smallest(hits.Where(x => string.Equals(x.Text?.Trim(), text.Trim(), StringComparison.OrdinalIgnoreCase))) ?? Smallest(hits);
            if (hit != null)
            {
                return hit;
            }
            // A label: the first widget for the command in the smallest container around it, up to its row (not the whole screen).
            foreach (var label in nodes.Where(x => !x.IsDisabled && Contains(x.Text, text)))
            {
                for (var box = label.Parent; box?.Parent != null && box != scope.Parent; box = box.IsRow ? null : box.Parent)
                {
                    var widget = box.Descendants().FirstOrDefault(x => (x.Acts & acts) != 0);
                    if (widget != null)
                    {
                        return widget;
                    }
                }
            }
            return null;
        }

        // The first node that holds none of the others.
        private static Node Smallest(IEnumerable<Node> nodes)
        {
            var list = nodes.ToList();
            return list.FirstOrDefault(x => !list.Any(y => y != x && y.IsInside(x)));
        }

        public static bool Contains(string text, string part) => text != null && text.Contains(part.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
