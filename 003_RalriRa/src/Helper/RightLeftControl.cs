namespace RalriRa.Helper
{
    /// <summary>
    /// The side of a control row that the controls sit on.
    /// </summary>
    public enum RightLeftControl
    {
        Left,
        Right
    }
}
