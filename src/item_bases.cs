using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MirNext
{
    /// <summary>One row of data/items/: a fully-specified item template.</summary>
    public class ItemBaseRow
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "";        // weapon / armour / ornament / crafting
        [JsonConverter(typeof(RequirementMapConverter))]
        public Dictionary<string, int> Requirement { get; set; } = new(); // {level:8} or {War:5}
        public string Set { get; set; } = "";         // the id of the set this piece belongs to
        public int Image { get; set; }
        public int ImageFemale { get; set; }
        public int Shape { get; set; }
        public int Weight { get; set; }
        public List<ItemRange> Stats { get; set; } = new();
        /// <summary>This item's look and stats per class.</summary>
        public Dictionary<string, ClassLook> Classes { get; set; }
        public bool Elemental { get; set; }
        /// <summary>What classes can put it on.</summary>
        public List<string> Wear { get; set; }
    }

    /// <summary>What an item looks like over a class — its own look, and its own flat
    /// stats.</summary>
    public class ClassLook
    {
        public int Shape { get; set; }
        public int Image { get; set; }
        public List<ItemRange> Stats { get; set; } = new();
    }

    /// <summary>`"Requirement": 8` (a bare number) reads the same as `"Requirement": {"level": 8}`.</summary>
    internal sealed class RequirementMapConverter : System.Text.Json.Serialization.JsonConverter<Dictionary<string, int>>
    {
        public override Dictionary<string, int> Read(ref System.Text.Json.Utf8JsonReader reader,
            Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
        {
            if (reader.TokenType == System.Text.Json.JsonTokenType.Number)
            {
                var level = reader.GetInt32();
                // A bare number of zero or less reads as no requirement at all, not as level 0.
                return level > 0 ? new Dictionary<string, int> { ["level"] = level } : new Dictionary<string, int>();
            }
            // Explicit null also reads as an empty map so callers never see null.
            if (reader.TokenType == System.Text.Json.JsonTokenType.Null) return new Dictionary<string, int>();
            return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, int>>(ref reader, options)
                   ?? new Dictionary<string, int>();
        }
        public override void Write(System.Text.Json.Utf8JsonWriter writer, Dictionary<string, int> value,
            System.Text.Json.JsonSerializerOptions options)
            => System.Text.Json.JsonSerializer.Serialize(writer, value, options);
    }
    public class ItemRange
    {
        public string Stat { get; set; } = "";
        public int Min { get; set; }
        public int Max { get; set; }
    }
}
