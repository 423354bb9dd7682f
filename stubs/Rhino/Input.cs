// Stand-in for Rhino 8 (RhinoCommon's Rhino.Input and Rhino.Input.Custom): the prompts of the typed
// command line. Each prompt prints itself with its options and reads one line from the host's input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input
{
    public enum GetResult
    {
        NoResult,
        Cancel,
        Nothing,
        Option,
        Number,
        Point,
        Object,
        String,
    }
}

namespace Rhino.Input.Custom
{
    public class CommandLineOption
    {
        internal CommandLineOption(int index) => Index = index;
        public int Index { get; }
    }

    public class OptionToggle
    {
        readonly string _offValue;
        readonly string _onValue;

        public OptionToggle(bool initialValue, string offValue, string onValue)
        {
            CurrentValue = initialValue;
            _offValue = offValue;
            _onValue = onValue;
        }

        public bool CurrentValue { get; set; }
        internal string Text => CurrentValue ? _onValue : _offValue;
    }

    public abstract class GetBaseClass
    {
        string _prompt = "";
        readonly List<(string Name, string Value, OptionToggle Toggle)> _options = new List<(string, string, OptionToggle)>();
        CommandLineOption _option;
        bool _acceptNothing;
        private protected GetResult _result = GetResult.NoResult;

        public void SetCommandPrompt(string prompt) => _prompt = prompt;
        public void AcceptNothing(bool enable) => _acceptNothing = enable;

        public int AddOption(string englishOption) => AddOption(englishOption, null);

        /// <summary>Returns the option's index, counted from 1.</summary>
        public int AddOption(string englishOption, string englishOptionValue)
        {
            _options.Add((englishOption, englishOptionValue, null));
            return _options.Count;
        }

        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue)
        {
            _options.Add((englishName, null, toggleValue));
            return _options.Count;
        }

        public CommandLineOption Option() => _option;

        public Result CommandResult() => _result switch
        {
            GetResult.Cancel => Result.Cancel,
            GetResult.Nothing => Result.Nothing,
            GetResult.NoResult => Result.Failure,
            _ => Result.Success,
        };

        /// <summary>
        /// Reads answers until one is taken: Cancel or the end of input, an option's name (a toggle
        /// flips), or whatever <paramref name="parse"/> accepts; it gets the trimmed line, empty for
        /// Enter, and returns NoResult to ask again. As in Rhino, Nothing without AcceptNothing(true)
        /// is a cancel.
        /// </summary>
        internal GetResult Ask(Func<string, GetResult> parse)
        {
            while (true)
            {
                var options = _options.Select(o => o.Toggle != null ? $"{o.Name}={o.Toggle.Text}" : o.Value != null ? $"{o.Name}={o.Value}" : o.Name);
                string shown = _options.Count > 0 ? $" ( {string.Join("  ", options)} )" : "";
                string line = Host.ReadLine($"{_prompt}{shown}: ")?.Trim();
                if (line == null || line.Equals("Cancel", StringComparison.OrdinalIgnoreCase)) return _result = GetResult.Cancel;

                int chosen = _options.FindIndex(o => o.Name.Equals(line, StringComparison.OrdinalIgnoreCase));
                if (chosen >= 0)
                {
                    var toggle = _options[chosen].Toggle;
                    if (toggle != null) toggle.CurrentValue = !toggle.CurrentValue;
                    _option = new CommandLineOption(chosen + 1);
                    return _result = GetResult.Option;
                }

                var result = parse(line);
                if (result == GetResult.Nothing && !_acceptNothing) result = GetResult.Cancel;
                if (result != GetResult.NoResult) return _result = result;
            }
        }
    }

    public class GetObject : GetBaseClass
    {
        bool _preSelect;
        List<RhinoObject> _objects = new List<RhinoObject>();

        public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;
        /// <summary>
        /// These three are stored and never read. Picking here never selects groups or subobjects,
        /// and never unselects anything before asking, as Rhino does when they are set.
        /// </summary>
        public bool GroupSelect { get; set; }
        public bool SubObjectSelect { get; set; } = true;
        public bool DeselectAllBeforePostSelect { get; set; } = true;

        /// <summary>
        /// The second argument is ignored. Preselected objects that fail the filter are always
        /// skipped here, which Rhino does only when that argument is true.
        /// </summary>
        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) => _preSelect = enable;

        public GetResult Get() => GetMultiple(1, 1);

        /// <summary>
        /// Takes the selected objects that pass the filter when pre-select is on, or else asks for
        /// names or ids; only visible objects that pass the filter can be picked. A maximum of 0
        /// allows any number.
        /// </summary>
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            var pickable = RhinoDoc.ActiveDoc.Objects.GetObjectList(new ObjectEnumeratorSettings { ObjectTypeFilter = GeometryFilter });
            var preselected = pickable.Where(o => o.IsSelected).ToList();
            if (_preSelect && preselected.Count >= Math.Max(1, minimumNumber))
                return Take(preselected, maximumNumber);

            return Ask(answer =>
            {
                if (answer.Length == 0) return GetResult.Nothing;
                var picked = new List<RhinoObject>();
                foreach (var word in answer.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var named = pickable.Where(o => string.Equals(o.Attributes.Name, word, StringComparison.OrdinalIgnoreCase) || o.Id.ToString() == word).ToList();
                    if (named.Count == 0) RhinoApp.WriteLine($"No object that can be picked here is named {word}.");
                    picked.AddRange(named);
                }
                picked = picked.Distinct().ToList();
                return picked.Count >= minimumNumber && picked.Count > 0 ? Take(picked, maximumNumber) : GetResult.NoResult;
            });
        }

        /// <summary>
        /// The taken objects are not marked selected in this stub; in Rhino, objects picked after
        /// the prompt become selected.
        /// </summary>
        GetResult Take(List<RhinoObject> objects, int maximumNumber)
        {
            _objects = maximumNumber > 0 ? objects.Take(maximumNumber).ToList() : objects;
            return _result = GetResult.Object;
        }

        public ObjRef[] Objects() => _objects.Select(o => new ObjRef(o)).ToArray();
        public ObjRef Object(int index) => new ObjRef(_objects[index]);
    }

    public class GetPoint : GetBaseClass
    {
        Point3d _point = Point3d.Unset;

        // Only Rhino's dynamic display uses these: the typed command line draws nothing.
        public void SetBasePoint(Point3d basePoint, bool showDistanceInStatusBar) { }
        public void DrawLineFromPoint(Point3d startPoint, bool showDistanceInStatusBar) { }

        /// <summary>Takes x,y,z, or x,y with z = 0.</summary>
        public GetResult Get() => Ask(answer =>
        {
            if (answer.Length == 0) return GetResult.Nothing;
            var parts = answer.Split(',');
            var values = new double[3];
            // Only absolute x,y or x,y,z is read. Rhino's other typed forms, such as relative or
            // polar entries, are refused here and the prompt asks again.
            if (parts.Length < 2 || parts.Length > 3) return GetResult.NoResult;
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return GetResult.NoResult;
            _point = new Point3d(values[0], values[1], values[2]);
            return GetResult.Point;
        });

        public Point3d Point() => _point;
    }

    public class GetOption : GetBaseClass
    {
        public GetResult Get() => Ask(answer => answer.Length == 0 ? GetResult.Nothing : GetResult.NoResult);
    }

    public class GetString : GetBaseClass
    {
        string _default;
        string _string;

        public void SetDefaultString(string defaultValue) => _default = defaultValue;

        public GetResult Get() => Ask(answer =>
        {
            _string = answer.Length > 0 ? answer : _default;
            return _string == null ? GetResult.Nothing : GetResult.String;
        });

        public string StringResult() => _string;
    }

    public class GetInteger : GetBaseClass
    {
        int? _default;
        int? _lowerLimit;
        bool _strictlyGreaterThan;
        int _number;

        public void SetDefaultInteger(int defaultValue) => _default = defaultValue;

        public void SetLowerLimit(int lowerLimit, bool strictlyGreaterThan)
        {
            _lowerLimit = lowerLimit;
            _strictlyGreaterThan = strictlyGreaterThan;
        }

        /// <summary>Asks again for a number below the lower limit.</summary>
        public GetResult Get() => Ask(answer =>
        {
            if (answer.Length == 0 && _default == null) return GetResult.Nothing;
            if (answer.Length == 0) answer = _default.ToString();
            if (!int.TryParse(answer, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)) return GetResult.NoResult;
            if (_lowerLimit is int limit && (number < limit || (_strictlyGreaterThan && number == limit)))
            {
                RhinoApp.WriteLine($"Number must be {(_strictlyGreaterThan ? "greater than" : "at least")} {limit}.");
                return GetResult.NoResult;
            }
            _number = number;
            return GetResult.Number;
        });

        public int Number() => _number;
    }
}
