namespace ElvaTro
{
    /// <summary>Holds the value released last until it is taken once.</summary>
    public class DoubleBuffer<T>
    {
        private T _released;
        private bool _hasReleased;

        public void Release(T value)
        {
            _released = value;
            _hasReleased = true;
        }

        public bool TryGetRelease(ref T value)
        {
            if (!_hasReleased)
                return false;
            value = _released;
            _hasReleased = false;
            return true;
        }
    }
}
