/*
 * Carries birth place, county, authority and issue date, all starting empty, and reports whether
 * any of them was set.
 */
using System;

namespace DALVALIX
{
    internal sealed class TorvinixVisFields
    {
        public string BirthPlace { get; set; } = string.Empty;
        public string BirthCounty { get; set; } = string.Empty;
        public string Authority { get; set; } = string.Empty;
        public DateTime IssueDate { get; set; }

        /// <summary>
        /// An issue date still equal to default(DateTime) counts as unset.
        /// </summary>
        public bool Any => BirthPlace.Length > 0 || BirthCounty.Length > 0 || Authority.Length > 0 || IssueDate != default;
    }
}
