/*
 * Holds file text verbatim: GetRawContent returns it unchanged, Copy reuses it, and a null input
 * is stored as an empty string.
 */
namespace MetaFOAM
{
    public class RawContainer : FileContainer
    {
        private string _raw = "";

        public RawContainer() { }

        public RawContainer(Address address, string raw) : base("RawContainer", address)
        {
            _raw = raw ?? "";
        }

        public override string GetRawContent()
        {
            return _raw;
        }

        public override FileContainer Copy()
        {
            return new RawContainer(Address, _raw);
        }
    }
} //end namespace MetaFOAM
