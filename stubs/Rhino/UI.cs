// Stand-in for Rhino 8 (RhinoCommon's Rhino.UI.Panels) and a plain Eto platform: panels are
// created by the host when opened and shown as text, never as windows. The platform's one handler
// class keeps the values set on it and draws nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Eto.Forms;
using Rhino.PlugIns;

namespace Rhino.UI
{
    public static class Panels
    {
        internal static readonly Dictionary<Guid, (Type Type, string Caption)> Registered = new Dictionary<Guid, (Type, string)>();
        static readonly Dictionary<Guid, Panel> Shown = new Dictionary<Guid, Panel>();
        static readonly Dictionary<Guid, string> Printed = new Dictionary<Guid, string>();

        public static void RegisterPanel(PlugIn plugIn, Type panelType, string caption, System.Drawing.Icon icon) =>
            Registered[panelType.GUID] = (panelType, caption);

        /// <summary>Creates the panel the first time it is opened; later calls leave it as it is.</summary>
        public static void OpenPanel(Guid panelId)
        {
            if (Shown.ContainsKey(panelId) || !Registered.TryGetValue(panelId, out var panel)) return;
            EtoPlatform.Initialize();
            Shown[panelId] = (Panel)Activator.CreateInstance(panel.Type);
        }

        internal static void Reset()
        {
            Registered.Clear();
            Shown.Clear();
            Printed.Clear();
        }

        /// <summary>Prints each shown panel whose tree has changed since it was last printed.</summary>
        internal static void PrintChanged()
        {
            foreach (var shown in Shown)
            {
                var tree = (TreeGridView)shown.Value.Content;
                var rows = Rows(tree);
                var lines = new List<string> { $"Panel \"{Registered[shown.Key].Caption}\": {string.Join(" | ", tree.Columns.Select(c => c.HeaderText))}" };
                lines.AddRange(rows.Count == 0 ? new[] { "  (empty)" } : rows.Select((r, i) => $"  {i + 1} {new string(' ', 2 * r.Depth)}{string.Join(" | ", r.Item.Values)}"));
                string text = string.Join(Environment.NewLine, lines);
                if (Printed.TryGetValue(shown.Key, out var last) && last == text) continue;
                Printed[shown.Key] = text;
                RhinoApp.WriteLine(text);
            }
        }

        /// <summary>
        /// Chooses a context-menu item of a shown panel typed as its text and a row number as the
        /// panel printed it: the row becomes the tree's selected item and the item is clicked.
        /// </summary>
        internal static bool ChooseMenuItem(string line)
        {
            foreach (var tree in Shown.Values.Select(p => (TreeGridView)p.Content))
            {
                foreach (var item in tree.ContextMenu?.Items.OfType<ButtonMenuItem>() ?? Enumerable.Empty<ButtonMenuItem>())
                {
                    if (!line.StartsWith(item.Text + " ", StringComparison.OrdinalIgnoreCase)) continue;
                    var rows = Rows(tree);
                    if (!int.TryParse(line.Substring(item.Text.Length).Trim(), out int row) || row < 1 || row > rows.Count) continue;
                    tree.SelectedItem = rows[row - 1].Item;
                    item.PerformClick();
                    return true;
                }
            }
            return false;
        }

        static List<(TreeGridItem Item, int Depth)> Rows(TreeGridView tree)
        {
            var rows = new List<(TreeGridItem, int)>();
            void Add(IEnumerable<TreeGridItem> items, int depth)
            {
                foreach (var item in items)
                {
                    rows.Add((item, depth));
                    if (item.Expanded) Add(item.Children.OfType<TreeGridItem>(), depth + 1);
                }
            }
            Add((tree.DataStore as TreeGridItemCollection ?? new TreeGridItemCollection()).OfType<TreeGridItem>(), 0);
            return rows;
        }
    }

    /// <summary>A plain Eto platform: the handler of every control the panel needs is an EtoHandler.</summary>
    class EtoPlatform : Eto.Platform
    {
        static bool _initialized;

        public override string ID => "RhinoStandIn";

        EtoPlatform()
        {
            var handlers = new[]
            {
                typeof(Panel.IHandler), typeof(TreeGridView.IHandler), typeof(GridColumn.IHandler),
                typeof(TextBoxCell.IHandler), typeof(ContextMenu.IHandler), typeof(ButtonMenuItem.IHandler),
            };
            var create = typeof(DispatchProxy).GetMethod(nameof(DispatchProxy.Create));
            foreach (var handler in handlers)
                Add(handler, () => create.MakeGenericMethod(handler, typeof(EtoHandler)).Invoke(null, null));
        }

        internal static void Initialize()
        {
            if (_initialized) return;
            Eto.Platform.Initialize(new EtoPlatform());
            _initialized = true;
        }
    }

    /// <summary>Keeps each property value set on it and returns it when read; other calls do nothing.</summary>
    public class EtoHandler : DispatchProxy
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            string name = targetMethod.Name;
            if (name.StartsWith("set_") && args.Length == 1)
            {
                _values[name.Substring(4)] = args[0];
                return null;
            }
            if (name.StartsWith("get_") && _values.TryGetValue(name.Substring(4), out var value)) return value;
            var type = targetMethod.ReturnType;
            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }
}
