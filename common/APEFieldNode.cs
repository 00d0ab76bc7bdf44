/*
 * Describes one node of a merge-field tree read from JSON; Parent is skipped by the serializer and
 * set after loading, and Parents yields the ancestors from nearest up to the root.
 */
using System.Collections.Generic;

namespace APEWordAddInCommon
{
    public class APEFieldNode
    {
        public string FieldName { get; set; }
        public bool IsTable { get; set; }
        public bool HasTotals { get; set; }
        public List<APEFieldNode> Children { get; set; } = new List<APEFieldNode>();

        [Newtonsoft.Json.JsonIgnore]
        public APEFieldNode Parent { get; set; }

        public IEnumerable<APEFieldNode> Parents()
        {
            for (var node = this.Parent; node != null; node = node.Parent)
            {
                yield return node;
            }
        }
    }
}
