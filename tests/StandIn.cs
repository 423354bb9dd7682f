using System;
using System.IO;
using Rhino;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolneNia.Tests
{
    /// <summary>Starts the Rhino stand-in with the plug-in on sample.3dm and types command lines into it.</summary>
    static class StandIn
    {
        public static RhinoDoc Start()
        {
            Host.Start(typeof(SolneNiaPlugin).Assembly.Location, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.3dm"));
            return RhinoDoc.ActiveDoc;
        }

        /// <summary>Runs the lines as typed at the command line and returns what was printed.</summary>
        public static string Type(params string[] lines)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                Host.Run(new StringReader(string.Join("\n", lines)));
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }
    }
}
