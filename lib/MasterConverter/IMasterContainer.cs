using Google.FlatBuffers;

namespace MasterConverter
{
    public interface IMasterContainer
    {
    }

    /// <summary>
    /// Implemented by a master table's generated container; GetRoot reads the table's root from the
    /// decrypted bytes.
    /// </summary>
    public interface IMasterContainer<T> : IMasterContainer
    {
        T GetRoot(ByteBuffer byteBuffer);
    }
}
