/*
 * Compares dotted version strings numerically, component by component, over major, minor and
 * patch.
 */
namespace SelnoNor.App.Core.Update
{
    public static class VersionUtil
    {
        /// <summary>
        /// True only when a is strictly greater than b; equal or unparsable versions give false.
        /// For example, 1.2 against 1.1.9 parses to [1,2,0] and [1,1,9], which differ first at
        /// index 1, where 2 &gt; 1.
        /// </summary>
        public static bool IsNewer(string a, string b)
        {
            var pa = Parse(a);
            var pb = Parse(b);
            if (pa is null || pb is null) return false;
            for (var i = 0; i < 3; i++)
            {
                if (pa[i] != pb[i]) return pa[i] > pb[i];
            }
            return false;
        }

        private static int[]? Parse(string version)
        {
            var trimmed = version.Trim();
            var parts = trimmed.Split('.');
            // A single number such as 3 is rejected. A missing patch part stays 0, and parts after
            // the third are ignored.
            if (parts.Length < 2) return null;
            var result = new int[3];
            for (var i = 0; i < 3; i++)
                if (i < parts.Length && !int.TryParse(parts[i], out result[i]))
                    return null;
            return result;
        }
    }
}
