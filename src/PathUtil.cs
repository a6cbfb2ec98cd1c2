namespace DW2WIN
{
    internal static class PathUtil
    {
        /// <summary>The non-empty parts joined into one directory path.</summary>
        public static string CombineDirectory(params string[] parts)
        {
            return Path.Combine(parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()).ToArray());
        }
    }
}
