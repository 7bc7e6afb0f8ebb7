// Written for the port (the original class was missing): a save in the menu's load list. It shows the save as
// SaveGamePrefab does and loads it through MainMenuUiLogic.LoadGame (in game, after LoadGameQuestionModal asks).
public class LoadGamePrefab : SaveGamePrefab
{
    public void LoadGame()
    {
        if (GameManager.UIModelView != null)
        {
            LoadGameQuestionModal.Choose(Data);
            return;
        }
        MainMenuUiLogic.Instance.LoadGame(Data);
    }
}
