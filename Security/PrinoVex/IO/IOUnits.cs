namespace PrinoVex.IO
{
    /// <summary>
    /// Sizes in bytes.
    /// </summary>
    public static class IOUnits
    {
        public const long MegaByte = 1048576;
    }
}
