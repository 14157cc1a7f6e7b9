namespace Siemens.Common.UI.Controls
{
    /// <summary>
    /// The interface for IDGridExporter
    /// </summary>
    public interface IDGridExporter
    {
        #region Methods (1)

        /// <summary>
        /// Returns the string representation for value given
        /// </summary>
        /// <param name="item">given value</param>
        /// <returns>string representation</returns>
        string ExportItem(object item);

        #endregion Methods
    }
}
