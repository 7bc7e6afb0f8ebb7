// Written for the port: the game's difficulty. ORDER MATTERS: it is LogisticManager.DifficultyLevel
// (0, 1, 2; saved as an int) cast to this enum.
public enum Difficulty
{
    Easy,
    Medium,
    Hard
}
