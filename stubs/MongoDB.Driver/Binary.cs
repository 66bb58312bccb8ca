// Stands in for the MongoDB driver's Binary: a stored block of bytes.
namespace MongoDB.Driver
{
    public class Binary
    {
        public Binary(byte[] bytes)
        {
            _Bytes = bytes;
        }

        public byte[] Bytes { get { return _Bytes; } }
        private readonly byte[] _Bytes;
    }
}
