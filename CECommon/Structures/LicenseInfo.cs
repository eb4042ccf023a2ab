/*
 * Plain data for one licence: its type, identifier, remaining and total counts, and renewal kind.
 * Each enum has a single member.
 */
namespace CECommon.Structures
{
    /// <summary>
    /// State of one licence.
    /// </summary>
    public class LicenseInfo
    {
        public enum Types
        {
            Abbyy
        }

        public enum RenewalTypes
        {
            None
        }

        public Types LicenseType { get; set; }

        public string LicenseId { get; set; }

        public int CntRemaining { get; set; }

        public int CntTotal { get; set; }

        public RenewalTypes RenewalType { get; set; }
    }
}
