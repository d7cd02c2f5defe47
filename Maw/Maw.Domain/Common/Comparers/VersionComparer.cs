using System;
using System.Collections.Generic;

namespace Maw.Common.Comparers
{
    /// <summary>
    /// Orders versions by their parts; a part that is not given counts as 0, so 1.2 equals 1.2.0.0.
    /// The result is -1, 0 or 1.
    /// </summary>
    public class VersionComparer : IComparer<Version>
    {
        public int Compare(Version x, Version y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (x == null) return -1;
            if (y == null) return 1;
            var left = new[] { x.Major, x.Minor, Math.Max(x.Build, 0), Math.Max(x.Revision, 0) };
            var right = new[] { y.Major, y.Minor, Math.Max(y.Build, 0), Math.Max(y.Revision, 0) };
            for (int i = 0; i < left.Length; i++)
            {
                if (left[i] != right[i]) return left[i] < right[i] ? -1 : 1;
            }
            return 0;
        }
    }
}
