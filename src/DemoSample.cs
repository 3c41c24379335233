using System.Collections.Generic;
using System.Drawing;

namespace LanmeLio.LabelScanner
{
    /// <summary>A small in-memory sample photo with its expected text.</summary>
    internal sealed class DemoSample
    {
        public DemoSample() { Lines = new List<string>(); }
        public int Index { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string PartNumber { get; set; }
        /// <summary>
        /// Starts empty and cannot be replaced, so it is never null; fill it in place.
        /// </summary>
        public List<string> Lines { get; private set; }
        public Bitmap Image { get; set; }
    }
}
