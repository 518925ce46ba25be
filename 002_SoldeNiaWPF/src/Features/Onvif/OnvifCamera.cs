namespace SoldeNia.WPF.Features.Onvif
{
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
                int idx = Name.IndexOf(" v", StringComparison.OrdinalIgnoreCase);
                if (idx < 0 || idx + 2 >= Name.Length)
                {
                    return string.Empty;
                }

                return Name[(idx + 2)..].Trim();
            }
        }
        public string VersionlessName
        {
            get
            {
                int idx = Name.IndexOf(" v", StringComparison.OrdinalIgnoreCase);
                return idx < 0 ? Name : Name[..idx].Trim();
            }
        }
        public string VersionDisplay =>
            string.IsNullOrWhiteSpace(Version) ? "Version unknown" : $"v{Version}";
        public string DisplayName => $"{Name} ({IP})";
    }
}
