/*
 * Declares a dialog type that inherits everything from HoleDialogBase, adding no members.
 */
namespace Peltaren;

public class HoleSelectDialog : HoleDialogBase
{
    /// <summary>
    /// Only calls the base constructor and adds no setup of its own.
    /// </summary>
    public HoleSelectDialog() : base()
    {
    }
}
