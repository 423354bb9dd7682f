// Stand-in for Rhino 8, the program: it opens a model, loads a plug-in as Rhino does and runs a
// typed command line, with Rhino's SelName, Move and List. Not Rhino: no geometry kernel, no real
// viewport and no panel windows.
//   mono Rhino.exe <plug-in dll> [model.3dm]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using Rhino.UI;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("SolneNia.Tests")]

namespace Rhino
{
    public static class Host
    {
        internal static readonly Dictionary<string, Command> Commands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);
        static readonly Queue<string> Pending = new Queue<string>();
        static TextReader _input = Console.In;

        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: mono Rhino.exe <plug-in dll> [model.3dm]");
                return 2;
            }
            Start(args[0], args.Length > 1 ? args[1] : null);
            Run(Console.In);
            return 0;
        }

        /// <summary>
        /// Opens the model as the active document, creates the plug-in and calls its OnLoad, then
        /// registers one object of each of its commands under its English name.
        /// </summary>
        public static void Start(string plugInPath, string modelPath)
        {
            RhinoApp.ClearEvents();
            RhinoDoc.ClearEvents();
            DisplayConduit.EnabledConduits.Clear();
            Panels.Reset();
            Commands.Clear();
            foreach (var command in new Command[] { new SelNameCommand(), new MoveCommand(), new ListCommand() })
                Commands[command.EnglishName] = command;

            RhinoDoc.ActiveDoc = RhinoDoc.Open(modelPath);
            var types = Assembly.LoadFrom(plugInPath).GetTypes().Where(t => !t.IsAbstract).ToList();
            foreach (var type in types.Where(typeof(PlugIn).IsAssignableFrom))
            {
                string error = null;
                if (((PlugIn)Activator.CreateInstance(type)).Load(ref error) != LoadReturnCode.Success)
                    throw new InvalidOperationException($"{type.Name} did not load: {error}");
            }
            foreach (var type in types.Where(typeof(Command).IsAssignableFrom))
            {
                var command = (Command)Activator.CreateInstance(type);
                Commands[command.EnglishName] = command;
            }
            Idle();
        }

        /// <summary>Runs each line of the input as a command line until the input ends.</summary>
        public static void Run(TextReader input)
        {
            _input = input;
            string line;
            while ((line = ReadLine("Command: ")) != null)
            {
                RunLine(line);
                Idle();
            }
            Idle();
        }

        /// <summary>
        /// Runs a panel's menu item or a command, scripted with a leading '-'; the rest of the line
        /// answers the command's first prompt. Cancel (Rhino's Esc) unselects everything.
        /// </summary>
        internal static bool RunLine(string line)
        {
            line = line.Trim();
            if (line.Equals("Cancel", StringComparison.OrdinalIgnoreCase))
            {
                RhinoDoc.ActiveDoc.Objects.UnselectAll();
                return true;
            }
            if (line.Length == 0) return false;
            if (Panels.ChooseMenuItem(line)) return true;
            var words = line.Split(new[] { ' ' }, 2);
            string name = words[0].TrimStart('-');
            if (!Commands.TryGetValue(name, out var command))
            {
                RhinoApp.WriteLine($"Unknown command: {name}");
                return false;
            }
            if (words.Length > 1) Pending.Enqueue(words[1]);
            var result = command.Run(RhinoDoc.ActiveDoc, words[0].StartsWith("-") ? RunMode.Scripted : RunMode.Interactive);
            Pending.Clear();
            if (result != Result.Success) RhinoApp.WriteLine($"{command.EnglishName}: {result}");
            return true;
        }

        /// <summary>Prints the prompt and reads one line, or null at the end of input.</summary>
        internal static string ReadLine(string prompt)
        {
            Console.Write(prompt);
            bool pending = Pending.Count > 0;
            string line = pending ? Pending.Dequeue() : _input.ReadLine();
            // A person at a terminal sees what they type; other answers are shown after the prompt.
            if (pending || _input != Console.In || Console.IsInputRedirected) Console.WriteLine(line ?? "");
            return line;
        }

        /// <summary>Raises Idle every 50 ms for 300 ms, printing the panels that changed.</summary>
        static void Idle()
        {
            for (int i = 0; i < 6; i++)
            {
                Thread.Sleep(50);
                RhinoApp.RaiseIdle();
                Panels.PrintChanged();
            }
        }
    }

    /// <summary>Rhino's SelName: selects the objects with the names typed.</summary>
    class SelNameCommand : Command
    {
        public override string EnglishName => "SelName";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var gs = new GetString();
            gs.SetCommandPrompt("Names of objects to select");
            if (gs.Get() != GetResult.String) return gs.CommandResult();
            var names = gs.StringResult().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var ids = doc.Objects.Where(o => names.Contains(o.Attributes.Name, StringComparer.OrdinalIgnoreCase)).Select(o => o.Id);
            RhinoApp.WriteLine($"{doc.Objects.Select(ids)} object(s) selected.");
            return Result.Success;
        }
    }

    /// <summary>Rhino's Move: replaces each object by its moved copy.</summary>
    class MoveCommand : Command
    {
        public override string EnglishName => "Move";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select objects to move");
            go.EnablePreSelect(true, true);
            if (go.GetMultiple(1, 0) != GetResult.Object) return go.CommandResult();
            var from = new GetPoint();
            from.SetCommandPrompt("Point to move from");
            if (from.Get() != GetResult.Point) return from.CommandResult();
            var to = new GetPoint();
            to.SetCommandPrompt("Point to move to");
            if (to.Get() != GetResult.Point) return to.CommandResult();

            var move = Transform.Translation(to.Point() - from.Point());
            foreach (var obj in go.Objects().Select(r => r.Object()).Where(o => o != null))
            {
                var geometry = obj.Geometry.Duplicate();
                geometry.Transform(move);
                doc.Objects.Replace(obj, geometry);
            }
            doc.Views.Redraw();
            return Result.Success;
        }
    }

    /// <summary>Rhino's List: prints the document's objects and block definitions.</summary>
    class ListCommand : Command
    {
        public override string EnglishName => "List";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine($"Objects ({doc.ModelUnitSystem}):");
            foreach (var obj in doc.Objects.GetObjectList(new ObjectEnumeratorSettings { HiddenObjects = true }))
            {
                string state = (obj.IsHidden ? " hidden" : "") + (obj.IsSelected ? " selected" : "");
                RhinoApp.WriteLine($"  {obj.Id} {Describe(obj)}{state}");
            }
            RhinoApp.WriteLine("Block definitions:");
            foreach (var def in doc.InstanceDefinitions)
            {
                string source = def.SourceArchive.Length > 0 ? $"source \"{def.SourceArchive}\" ({def.UpdateType})" : "no source";
                RhinoApp.WriteLine($"  {def.Index} {def.Name} \"{def.Description}\" {source}{(def.IsReference ? " reference" : "")}");
                foreach (var member in def.GetObjects()) RhinoApp.WriteLine($"    {Describe(member)}");
            }
            return Result.Success;
        }

        static string Describe(RhinoObject obj)
        {
            var box = Box(obj, Transform.Identity);
            string text = $"\"{obj.Attributes.Name}\" {obj.Geometry.ObjectType} {Format(box.Min)}-{Format(box.Max)}";
            if (obj is InstanceObject instance)
            {
                var x = instance.InstanceXform;
                var rows = new[] { new[] { x.M00, x.M01, x.M02, x.M03 }, new[] { x.M10, x.M11, x.M12, x.M13 }, new[] { x.M20, x.M21, x.M22, x.M23 } };
                text += $" block {instance.InstanceDefinition?.Name} xform [{string.Join("; ", rows.Select(r => string.Join(",", r.Select(Format))))}]";
            }
            return text;
        }

        /// <summary>The box of an object in the space that <paramref name="xform"/> takes it to; a block's box is that of its definition's objects.</summary>
        static BoundingBox Box(RhinoObject obj, Transform xform)
        {
            if (!(obj is InstanceObject instance)) return obj.Geometry.GetBoundingBox(xform);
            var box = BoundingBox.Unset;
            foreach (var member in instance.InstanceDefinition?.GetObjects() ?? new RhinoObject[0])
                box.Union(Box(member, xform * instance.InstanceXform));
            return box;
        }

        static string Format(double value)
        {
            double rounded = Math.Round(value, 4);
            return (rounded == 0 ? 0 : rounded).ToString("0.####", CultureInfo.InvariantCulture);
        }

        static string Format(Point3d p) => $"({Format(p.X)},{Format(p.Y)},{Format(p.Z)})";
    }
}
