using System.Collections;
using System.Collections.Generic;

namespace Siemens.Common.UI.Controls
{
    /// <summary>
    /// The interface for IDGridColumnValueComparer
    /// </summary>
    public interface IDGridColumnValueComparer : IComparer
    {
        #region Properties (1)

        /// <summary>
        /// Gets or sets the SortDirection
        /// </summary>
        SortDirection SortDirection { get; set; }

        #endregion Properties
    }

    /// <summary>
    /// None means the column is not sorted.
    /// </summary>
    public enum SortDirection
    {
        None,
        Ascending,
        Descending
    }
}
