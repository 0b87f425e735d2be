/*
 * Category record bound to JSON with snake_case keys such as parent_id and sort_order; ParentId is
 * nullable, so a missing or null parent stays null.
 */
using Newtonsoft.Json;

namespace Peltaren.Models;

public class CategoryInfo
{
    [JsonProperty("id")] public int Id { get; set; }
    [JsonProperty("parent_id")] public int? ParentId { get; set; }
    [JsonProperty("code")] public string? Code { get; set; }
    [JsonProperty("name")] public string? Name { get; set; }
    [JsonProperty("sort_order")] public int SortOrder { get; set; }
}
