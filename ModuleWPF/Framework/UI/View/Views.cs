namespace Module.WPFUI.Framework.UI.View
{
    /// <summary>
    /// The power analyzer screen.
    /// </summary>
    public interface IPowerAnalyzerView
    {
    }

    /// <summary>
    /// The IO data analyzer screen.
    /// </summary>
    public interface IIODataAnalyzerView
    {
    }
}
