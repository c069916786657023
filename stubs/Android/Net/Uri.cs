// Stand-in for Mono.Android (Android.*/Java.*) (not served): Android.Net.Uri, remembering the local file it points to.
namespace Android.Net
{
    public class Uri
    {
        private readonly string text;

        internal Uri(string text, string filePath)
        {
            this.text = text;
            FilePath = filePath;
        }

        public static Uri Parse(string uriString)
        {
            return new Uri(uriString, null);
        }

        public static string Encode(string s)
        {
            return System.Uri.EscapeDataString(s);
        }

        /// <summary>The local file behind a content uri (null for other uris).</summary>
        internal string FilePath { get; private set; }

        public override string ToString()
        {
            return text;
        }
    }
}
