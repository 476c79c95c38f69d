/*
 * One row of cleaning statistics for a category: a description, the error, cleaned and ignored
 * counts, and a sort index for ordering rows, all set by the constructor.
 */
namespace Services.Models
{
    public class StatisticsModel
    {
        public string Description { get; set; }
        public int Errors { get; set; }
        public int Cleaned { get; set; }
        public int Ignored { get; set; }
        public string Category { get; set; }
        public int SortIndex { get; set; }

        public StatisticsModel(string description, int errors, int cleaned, int ignored, string category, int sortIndex)
        {
            Description = description;
            Errors = errors;
            Cleaned = cleaned;
            Ignored = ignored;
            Category = category;
            SortIndex = sortIndex;
        }
    }
}
