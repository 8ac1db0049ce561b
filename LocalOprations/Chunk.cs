/*
 * One piece of data: id, start and end offsets, last-piece flag and bytes.
 */
namespace LocalOprations
{
    public class Chunk
    {
        public string Id { get; set; } = "";
        public long startOffset { get; set; }
        public long endOffset { get; set; }
        public bool isLast { get; set; }
        public byte[] Content { get; set; }
    }
}
