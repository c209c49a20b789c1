// Stand-in for the host's platform layer: a user id as a platform-prefixed string.
namespace Splatform
{
    public struct PlatformUserID
    {
        private readonly string _id;
        public PlatformUserID(string id) { _id = id ?? ""; }
        public override string ToString() => _id;
    }
}
