namespace Chorus {
    // A newer build, already downloaded to File.
    sealed class Release {
        public string Version { get; set; }
        public string Notes { get; set; }
        public string File { get; set; }
    }
}
