using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Nornenor.AltTester.Server.Utils
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum Bound
    {
        /// <summary>"/": the direct children.</summary>
        Children,
        /// <summary>"//": any descendant.</summary>
        Descendants,
        /// <summary>"/..": the parent.</summary>
        Parent
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum ConditionKind
    {
        Any,
        Name,
        PropertyEquals,
        Contains,
        Index
    }

    /// <summary>
    /// One condition of a step, with its parts parsed: Name for Name; Property and Value for
    /// PropertyEquals and Contains; Index for Index.
    /// </summary>
    public class Condition
    {
        public ConditionKind Kind { get; set; }
        public string Name { get; set; }
        public string Property { get; set; }
        public string Value { get; set; }
        public int? Index { get; set; }
    }

    /// <summary>
    /// One step of a path: its bound and its conditions, in the order they stand in the path.
    /// </summary>
    public class BoundCondition
    {
        public Bound Bound { get; set; }
        public List<Condition> Conditions { get; set; } = new List<Condition>();
    }
}
