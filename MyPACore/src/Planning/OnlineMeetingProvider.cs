namespace MyPA.Planning
{
    /// <summary>One online-meeting provider and how a meeting held on it is recognised
    /// and described.</summary>
    public sealed class OnlineMeetingProvider
    {
        internal OnlineMeetingProvider(string key, string name, string placeholder,
            string[] words, string[] addinMarks, string[] clientPaths)
        {
            // The arrays are kept as passed; the lists exposed are those same arrays.
            Key = key; Name = name; LocationText = placeholder; Words = words;
            AddinMarks = addinMarks; ClientPaths = clientPaths;
        }

        public string Key { get; }

        public string Name { get; }

        /// <summary>The text used as the meeting's location.</summary>
        public string LocationText { get; }

        public System.Collections.Generic.IReadOnlyList<string> Words { get; }

        internal System.Collections.Generic.IReadOnlyList<string> AddinMarks { get; }
        internal System.Collections.Generic.IReadOnlyList<string> ClientPaths { get; }
    }
}
