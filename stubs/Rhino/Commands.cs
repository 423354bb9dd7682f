// Stand-in for Rhino 8 (RhinoCommon's RhinoApp, Rhino.Commands and Rhino.PlugIns): what a plug-in
// derives from and calls, run by the stand-in's Host.
using System;
using Rhino.Commands;

namespace Rhino
{
    public static class RhinoApp
    {
        /// <summary>Raised by the host's command line after loading and after each command.</summary>
        public static event EventHandler Idle;

        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>Runs a command line as if typed; its prompts read the same input.</summary>
        public static bool RunScript(string script, bool echo)
        {
            if (echo) WriteLine(script);
            return Host.RunLine(script);
        }

        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
        internal static void ClearEvents() => Idle = null;
    }
}

namespace Rhino.Commands
{
    public enum Result
    {
        Success = 0,
        Cancel = 1,
        Nothing = 2,
        Failure = 3,
    }

    public enum RunMode
    {
        Interactive = 0,
        Scripted = 1,
    }

    public abstract class Command
    {
        /// <summary>The name typed at the command line to run the command.</summary>
        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode
    {
        Success = 1,
    }

    public abstract class PlugIn
    {
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
    }
}
