/*
 * Holds a discovered camera's name and IP address and derives from the name a version, a
 * version-free name and display strings. The name is split at a version marker that VersionIndex
 * locates.
 */
namespace SoldeNia.WPF.Features.Onvif
{
    /// <summary>
    /// Record value equality compares Name and IP, which lets the registry skip updates that change
    /// nothing.
    /// </summary>
    public sealed record OnvifCamera
    {
        public OnvifCamera(string name, string ip)
        {
            Name = name;
            IP = ip;
        }

        public string Name { get; }
        public string IP { get; }

        public bool IsRayfin =>
            Name.Contains("Rayfin", StringComparison.OrdinalIgnoreCase);

        public string Version
        {
            get
            {
                int idx = VersionIndex;
                if (idx < 0)
                {
                    return string.Empty;
                }

                // The +2 skips the " v" marker; for "Cam v2.3" the index is 3 and the result is
                // "2.3".
                return Name[(idx + 2)..].Trim();
            }
        }
        public string VersionlessName
        {
            get
            {
                int idx = VersionIndex;
                // With no marker the full name is returned; "Cam v2.3" gives "Cam".
                return idx < 0 ? Name : Name[..idx].Trim();
            }
        }
        // The version marker is the first " v" followed by a digit ("Rayfin Video Camera v2.3" is
        // version 2.3); a bare " v" ("Video") is part of the name.
        private int VersionIndex
        {
            get
            {
                int idx = Name.IndexOf(" v", StringComparison.OrdinalIgnoreCase);
                // The idx + 2 bound stops a name that ends in " v" from reading past its end.
                while (idx >= 0 && (idx + 2 >= Name.Length || !char.IsDigit(Name[idx + 2])))
                {
                    idx = Name.IndexOf(" v", idx + 1, StringComparison.OrdinalIgnoreCase);
                }

                return idx;
            }
        }
        /// <summary>
        /// An empty version shows "Version unknown", otherwise the marker's "v" is put back, as in
        /// "v2.3".
        /// </summary>
        public string VersionDisplay =>
            string.IsNullOrWhiteSpace(Version) ? "Version unknown" : $"v{Version}";
        public string DisplayName => $"{Name} ({IP})";
    }
}
