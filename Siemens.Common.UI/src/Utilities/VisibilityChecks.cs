namespace Siemens.Common.UI.Utilities
{    
    /// <summary>
    /// The visibility checks.
    /// </summary>
    public enum VisibilityChecks
    {
        /// <summary>
        /// The true check.
        /// </summary>
        TrueCheck, 

        /// <summary>
        /// The false check.
        /// </summary>
        FalseCheck, 

        /// <summary>
        /// The not null check.
        /// </summary>
        NotNullCheck, 

        /// <summary>
        /// The null check.
        /// </summary>
        NullCheck, 

        /// <summary>
        /// The empty check.
        /// </summary>
        EmptyCheck, 

        /// <summary>
        /// The not empty check.
        /// </summary>
        NotEmptyCheck, 

        /// <summary>
        /// The string empty check.
        /// </summary>
        StringEmptyCheck, 

        /// <summary>
        /// The string not empty check.
        /// </summary>
        StringNotEmptyCheck
    }
}
