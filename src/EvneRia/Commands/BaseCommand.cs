namespace EvneRia.Commands
{
    /// <summary>The base of the add-in's commands.</summary>
    public abstract class BaseCommand
    {
    }
}
