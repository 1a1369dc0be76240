namespace Chorus {
    // A program with a visible, titled top-level window.
    sealed class RunningProgram {
        public string Exe { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
    }
}
