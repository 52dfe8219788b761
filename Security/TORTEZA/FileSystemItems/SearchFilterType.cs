namespace TORTEZA.FileSystemItems
{
    /// <summary>
    /// Which date of a file a search range applies to.
    /// </summary>
    public enum SearchFilterType
    {
        All,
        DateCreated,
        DateModified,
        DateAccessed
    }
}
