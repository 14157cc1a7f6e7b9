namespace Siemens.Common.UI.Controls
{
    /// <summary>
    /// The arrow direction.
    /// </summary>
    public enum ArrowDirection
    {
        /// <summary>
        /// The left.
        /// </summary>
        Left, 

        /// <summary>
        /// The right.
        /// </summary>
        Right, 

        /// <summary>
        /// The up.
        /// </summary>
        Up, 

        /// <summary>
        /// The down.
        /// </summary>
        Down
    }
}
