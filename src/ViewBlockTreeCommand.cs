using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace SolneNia;

public class ViewBlockTreeCommand : Command
{
    public ViewBlockTreeCommand()
    {
        // Rhino only creates one instance of each command class defined in a
        // plug-in, so it is safe to store a refence in a static property.
        Instance = this;
    }

    /// <summary>The only instance of this command.</summary>
    public static ViewBlockTreeCommand Instance { get; private set; }

    /// <summary>
    /// Users type this name to run the command.
    /// </summary>
    public override string EnglishName => "ViewBlockTree";

    protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode)
    {
        // Opening an already open panel is harmless, so repeated runs of this command keep
        // returning Success.
        Panels.OpenPanel(BlockTreePanel.PanelId);
        return Rhino.Commands.Result.Success;
    }
}
