/*
 * Describes a named, ordered group of segments; Members holds string ids and starts empty, while
 * the other fields start null, zero or false.
 */
using System.Collections.Generic;

namespace RendaTro
{
    public class SegmentGroup
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int Order { get; set; }
        public string Color { get; set; }
        public bool Uniform { get; set; }
        public bool Interior { get; set; }
        public bool Expanded { get; set; }
        public List<string> Members { get; set; } = new List<string>();
    }
}
