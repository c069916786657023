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

        /// <summary>The local file behind a content uri (null for other uris).</summary>
        internal string FilePath { get; private set; }

        public override string ToString()
        {
            return text;
        }
    }
}
