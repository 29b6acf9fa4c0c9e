namespace QueryAnalysis.Core.Models
{
    /// <summary>
    /// Represents a query optimization suggestion based on execution plan analysis
    /// </summary>
    public class QueryOptimizationSuggestion
    {
        /// <summary>
        /// Localization key for the suggestion (e.g., UseTop, AddNoLock)
        /// </summary>
        public string Key { get; set; } = string.Empty;
        
        /// <summary>
        /// Localization arguments for the title and description
        /// </summary>
        public List<object> Arguments { get; set; } = new();
        /// <summary>
        /// CategoryIcon matches this exactly; any other value, including the empty default, gets
        /// the lightbulb icon.
        /// </summary>
        public string Category { get; set; } = string.Empty;
        /// <summary>
        /// Only "Critical", "High", "Medium" and "Low" get a coloured badge; anything else falls to
        /// bg-secondary.
        /// </summary>
        public string Priority { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string RecommendedAction { get; set; } = string.Empty;
        public string? CodeExample { get; set; }
        /// <summary>
        /// Colours run the other way from Priority: a High impact renders green while a High
        /// priority renders red or amber.
        /// </summary>
        public string EstimatedImpact { get; set; } = string.Empty;
        public List<string> RelatedLinks { get; set; } = new();
        
        /// <summary>
        /// Display properties for UI (localized)
        /// </summary>
        public string CategoryDisplay { get; set; } = string.Empty;
        /// <summary>
        /// The badge and icon classes key off the raw Category, Priority and EstimatedImpact, never
        /// off these localized strings.
        /// </summary>
        public string PriorityDisplay { get; set; } = string.Empty;
        public string ImpactDisplay { get; set; } = string.Empty;
        
        /// <summary>
        /// Icon class for UI based on category
        /// </summary>
        public string CategoryIcon => Category switch
        {
            "Performance" => "fa-tachometer-alt",
            "I/O" => "fa-hdd",
            "CPU" => "fa-microchip",
            "Memory" => "fa-memory",
            "Index" => "fa-list-ol",
            "Join" => "fa-link",
            "Query Structure" => "fa-code",
            _ => "fa-lightbulb"
        };
        
        /// <summary>
        /// Color class for UI based on priority
        /// </summary>
        public string PriorityBadgeClass => Priority switch
        {
            "Critical" => "bg-danger",
            "High" => "bg-warning text-dark",
            "Medium" => "bg-info text-dark",
            "Low" => "bg-success",
            _ => "bg-secondary"
        };
        
        /// <summary>
        /// Color class for impact badge
        /// </summary>
        public string ImpactBadgeClass => EstimatedImpact switch
        {
            "High" => "bg-success",
            "Medium" => "bg-info text-dark",
            "Low" => "bg-warning text-dark",
            _ => "bg-secondary"
        };
    }
}
