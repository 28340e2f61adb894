namespace DORSANO.Framework.Common
{
    /// <summary>
    /// The base of every resource manager's search criteria.
    /// </summary>
    public class SearchCriteria
    {
        /// <summary>
        /// Gets or sets a value indicating whether a search returns at most one record: the first
        /// match, or else the first record of the fallback query.
        /// </summary>
        public bool LoopSearch { get; set; }
    }
}
