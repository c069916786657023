// Stand-in for Mono.Android (Android.*/Java.*) (not served): Java.Util.UUID.
namespace Java.Util
{
    public class UUID
    {
        private readonly System.Guid value;

        private UUID(System.Guid value)
        {
            this.value = value;
        }

        public static UUID FromString(string name)
        {
            return new UUID(System.Guid.Parse(name));
        }
    }
}
