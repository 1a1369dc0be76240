namespace Chorus {
    // A program in the user's list: Off means it never counts as a game.
    sealed class Game {
        public string Exe { get; set; }
        public string Name { get; set; }
        public bool Off { get; set; }
    }
}
