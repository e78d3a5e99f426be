/*
 * Describes a structural model in SkyCiv's s3d_model JSON form, with Newtonsoft.Json mapping each
 * property to the snake_case key in its JsonProperty attribute. Nodes, members, plates, sections
 * and materials are dictionaries keyed by integer id. Each dictionary starts empty, so a new
 * object writes empty maps rather than nulls. The constructor takes a unit-system string, builds
 * the units from it once and stores them in the settings.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SkyCivAPI.Models
{
    /// <summary>The structural model in SkyCiv's s3d_model form.</summary>
    public class SkyCivModelObject
    {
        [JsonProperty("settings")]
        public ModelSettings Settings { get; set; }

        /// <summary>
        /// Integer keys become JSON property names such as "1", because JSON object keys are always
        /// strings.
        /// </summary>
        [JsonProperty("nodes")]
        public Dictionary<int, Node> Nodes { get; set; } = new Dictionary<int, Node>();

        [JsonProperty("members")]
        public Dictionary<int, Member> Members { get; set; } = new Dictionary<int, Member>();

        [JsonProperty("plates")]
        public Dictionary<int, Plate> Plates { get; set; } = new Dictionary<int, Plate>();

        [JsonProperty("sections")]
        public Dictionary<int, Section> Sections { get; set; } = new Dictionary<int, Section>();

        [JsonProperty("materials")]
        public Dictionary<int, Material> Materials { get; set; } = new Dictionary<int, Material>();

        public SkyCivModelObject(string unitSystem)
        {
            Settings = new ModelSettings { Units = new APIUnits(unitSystem) };
        }

        public class ModelSettings
        {
            [JsonProperty("units")]
            public APIUnits Units { get; set; }

            /// <summary>
            /// The constructor never sets this, so it stays null until a caller assigns it.
            /// </summary>
            [JsonProperty("vertical_axis")]
            public string VerticalAxis { get; set; }
        }
    }

    /// <summary>The units of a SkyCiv model for a unit system ("metric" or "imperial").</summary>
    public class APIUnits
    {
        /// <summary>
        /// The unit properties are getter-only and fixed by the constructor, but Json.NET still
        /// writes them because they are public and carry JsonProperty.
        /// </summary>
        [JsonProperty("length")]
        public string Length { get; }

        [JsonProperty("section_length")]
        public string SectionLength { get; }

        [JsonProperty("material_strength")]
        public string MaterialStrength { get; }

        [JsonProperty("density")]
        public string Density { get; }

        [JsonProperty("force")]
        public string Force { get; }

        [JsonProperty("moment")]
        public string Moment { get; }

        [JsonProperty("pressure")]
        public string Pressure { get; }

        [JsonProperty("mass")]
        public string Mass { get; }

        [JsonProperty("translation")]
        public string Translation { get; }

        [JsonProperty("stress")]
        public string Stress { get; }

        public APIUnits(string unitSystem)
        {
            // The comparison is exact and case-sensitive. Only "imperial" gives imperial units;
            // "Imperial", null or any other value gives metric. For example, "metric" gives m, mm,
            // MPa and kN.
            bool imperial = unitSystem == "imperial";
            Length = imperial ? "ft" : "m";
            SectionLength = imperial ? "in" : "mm";
            MaterialStrength = imperial ? "ksi" : "MPa";
            Density = imperial ? "lb/ft3" : "kg/m3";
            Force = imperial ? "kip" : "kN";
            Moment = imperial ? "kip-ft" : "kN-m";
            Pressure = imperial ? "ksf" : "kPa";
            Mass = imperial ? "kip" : "kg";
            Translation = imperial ? "in" : "mm";
            Stress = imperial ? "ksi" : "MPa";
        }
    }
}
