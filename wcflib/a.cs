namespace wcflib
{
    /// <summary>
    /// The size and the free space of a drive, as GetCFreeSpace serializes them.
    /// </summary>
    public class a<TSize, TFreeSpace>
    {
        public a(TSize size, TFreeSpace freeSpace)
        {
            Size = size;
            FreeSpace = freeSpace;
        }

        public TSize Size { get; }

        public TFreeSpace FreeSpace { get; }
    }
}
