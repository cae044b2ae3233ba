// Stand-in for Unity.Collections: the allocator kinds named when buffers are made.
namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid,
        None,
        Temp,
        TempJob,
        Persistent
    }
}
