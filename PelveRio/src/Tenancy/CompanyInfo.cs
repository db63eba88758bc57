/*
 * Holds a company's id, name and own database name, with a label that combines name and id.
 */
namespace PelveRio.Tenancy
{
    public sealed class CompanyInfo
    {
        public long Id { get; set; }

        public string Name { get; set; } = string.Empty;

        public string DatabaseName { get; set; } = string.Empty;

        /// <summary>
        /// For example, Name "North" and Id 7 give "North (ID: 7)".
        /// </summary>
        public string DisplayName =>
            $"{Name} (ID: {Id})";
    }
}
